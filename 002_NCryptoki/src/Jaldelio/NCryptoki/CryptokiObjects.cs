/*
 * Searches, creates and destroys objects within one session, holding only the session handle and
 * the native proxy. Every handle that is found or created is wrapped by
 * CryptokiObject.CreateObject, so results come back as typed subclasses.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Description of CryptokiObjects.
    /// </summary>
    [Guid("2EB233FA-E7BA-4a38-82BF-D370A4925AC6")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class CryptokiObjects : ICryptokiObjects
    {
        #region Private Members/Fields
        private INCryptokiMngd m_ncryptoki;
        private int m_nSession;
        #endregion

        #region Constructor
        internal CryptokiObjects(int nSession, INCryptokiMngd ncryptoki)
        {
            m_ncryptoki = ncryptoki;
            m_nSession = nSession;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Runs one find operation: it initializes the search with the template, fetches at most
        /// nMaxCount handles in a single C_FindObjects call, wraps them, and finalizes. Once
        /// initialization succeeds, every failure path calls C_FindObjectsFinal before throwing, so
        /// the session is not left in the middle of a search.
        /// </summary>
        public CryptokiCollection Find(CryptokiCollection attList, int nMaxCount)
        {
            long ret = m_ncryptoki.C_FindObjectsInit(m_nSession, attList);
            if (ret != CryptokiException.CKR_OK)
                throw new CryptokiException(ret);

            List<int> arrHandles = new List<int>(nMaxCount);
            ret = m_ncryptoki.C_FindObjects(m_nSession, nMaxCount, arrHandles);

            if (ret != CryptokiException.CKR_OK)
            {
                m_ncryptoki.C_FindObjectsFinal(m_nSession);
                throw new CryptokiException(ret);
            }

            CryptokiCollection arrObjects;
            try
            {
                arrObjects = new CryptokiCollection();

                foreach (int i in arrHandles)
                    arrObjects.Add(CryptokiObject.CreateObject(m_nSession, i, m_ncryptoki));
            }
            catch (Exception ex)
            {
                // A wrapping failure, such as an unsupported certificate type, also ends the
                // search before the exception is rethrown. Objects already wrapped are dropped.
                m_ncryptoki.C_FindObjectsFinal(m_nSession);
                throw ex;
            }

            ret = m_ncryptoki.C_FindObjectsFinal(m_nSession);
            if (ret != CryptokiException.CKR_OK)
                throw new CryptokiException(ret);

            return arrObjects;
        }

        public CryptokiObject Find(CryptokiCollection attList)
        {
            // Asks for at most one match and returns null when the template matches nothing.
            CryptokiCollection objects = Find(attList, 1);
            if (objects.Count > 0)
                return (CryptokiObject)objects[0];
            else
                return null;
        }

        public CryptokiObject Create(CryptokiCollection attList)
        {
            int pNewObject;
            long ret = m_ncryptoki.C_CreateObject(m_nSession, attList, out pNewObject);
            if (ret != CryptokiException.CKR_OK)
                throw new CryptokiException(ret);
            return CryptokiObject.CreateObject(m_nSession, pNewObject, m_ncryptoki);
        }

        public int Destroy(CryptokiObject obj)
        {
            // Returns the native code instead of throwing, unlike Create and Find. On success, obj
            // still holds a handle that no longer names a token object.
            return m_ncryptoki.C_DestroyObject(m_nSession, obj.Handle); 
        }

        #endregion
    }
}
