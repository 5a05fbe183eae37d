/*
 * Wraps a data object. The value and application attributes are read from the inherited set, and
 * ToString uses them for display.
 */
using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Description of Data.
    /// </summary>
    [Guid("A7B423E0-CC09-4e99-820A-33FCFD19AD4A")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class Data: Storage, IData
    {
        #region Constructor
        internal Data(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
            // Set after the base constructor has read CKA_CLASS, so Class reports CKO_DATA.
            classCode = CryptokiObject.CKO_DATA;
        }
        #endregion

        #region IData Members

        public byte[] DataValue
        {
            get { return (byte[])Attributes[CKA.VALUE].AttributeValue; }
        }


        public string Application
        {
            get { return (string)Attributes[CKA.APPLICATION].AttributeValue; }
        }
        #endregion

        /// <summary>
        /// Joins CKA_APPLICATION and Label with " - ". A null Application concatenates as empty,
        /// giving " - " followed by the label.
        /// </summary>
        public override string ToString()
        {
            return Application + " - " + Label;
        }
    }
}
