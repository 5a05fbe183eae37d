using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// An attribute of a Cryptoki object: its CKA type and its value, an int for CK_ULONG
    /// attributes, a bool for CK_BBOOL ones, a string for LABEL, APPLICATION and the dates
    /// and a byte[] for the rest.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class ObjectAttribute
    {
        private int m_type;
        private object m_value;

        public ObjectAttribute(int type)
            : this(type, null)
        {
        }

        public ObjectAttribute(int type, object value)
        {
            m_type = type;
            m_value = value;
        }

        public int AttributeType
        {
            get { return m_type; }
        }

        public object AttributeValue
        {
            get { return m_value; }
            internal set { m_value = value; }
        }
    }
}
