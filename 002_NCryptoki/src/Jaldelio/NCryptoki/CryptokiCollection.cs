/*
 * An untyped list exposed to COM. The wrappers use it to pass attribute templates in and to return
 * found objects. Every member forwards to one private ArrayList, so order, duplicates and null
 * entries are kept exactly as added.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Description of CryptokiCollection. This class is used by PKCS11 API.
    /// </summary>
    [Guid("6F213E8F-5820-4d1a-A360-D600529ED726")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class CryptokiCollection: ICollection, IList
    {

        private ArrayList m_items;

        public CryptokiCollection()
        {
            m_items = new ArrayList();
        }

        /// <summary>
        /// Copies the input's elements one at a time, so later changes to the source collection do
        /// not show up here.
        /// </summary>
        internal CryptokiCollection(ICollection inputCollection)
        {
            m_items = new ArrayList();
            foreach(object o in inputCollection)
                m_items.Add(o);
        }

        #region ICollection & IList Members

        public int Count
        {
            get { return m_items.Count; }
        }

        /// <summary>
        /// Returns the new element's index, which is Count - 1 after the append; for example, the
        /// first item returns 0.
        /// </summary>
        public int Add(object obj)
        {
            m_items.Add(obj);
            return m_items.Count - 1;
        }
    
        //Default "Item" property
        public object this[int idx]
        {
            // An index outside 0..Count-1 throws ArgumentOutOfRangeException from the ArrayList.
            get { return m_items[idx]; }

            set { m_items[idx] = value; }
        }

        /// <summary>
        /// Gives the same result as the indexer getter.
        /// </summary>
        public object Get(int idx)
        {
            return m_items[idx];
        }

        public void Clear()
        {
            m_items.Clear();
        }

        public bool Contains(object obj)
        {
            return m_items.Contains(obj);
        }

        public int IndexOf(object obj)
        {
            return m_items.IndexOf(obj);
        }

        public void Insert(int index, object obj)
        {
            m_items.Insert(index, obj);
        }

        public void Remove(object obj)
        {
            m_items.Remove(obj);
        }

        public void RemoveAt(int index)
        {
            m_items.RemoveAt(index);
        }

        public void CopyTo(Array array, int arrayIndex)
        {
            m_items.CopyTo(array, arrayIndex);
        }

        public bool IsFixedSize
        {
            get { return false;}
        }

        public bool IsReadOnly
        {
            get { return false;}
        }

        public bool IsSynchronized
        {
            get { return m_items.IsSynchronized; }
        }

        /// <summary>
        /// The explicit IEnumerable version and the public one both hand out an enumerator over the
        /// same ArrayList. That enumerator fails if the list changes during iteration.
        /// </summary>
        IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        public IEnumerator GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        public object SyncRoot
        {
            get { return m_items.SyncRoot; }
        }

        #endregion
    }
}
