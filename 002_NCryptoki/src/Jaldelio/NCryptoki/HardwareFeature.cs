using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Catch all class for Hardware features supported by a token.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("07CCE8FF-9118-4ed1-B42D-B901FE109807")]
    [ComVisible(true)]
    public class HardwareFeature: CryptokiObject, IHardwareFeature
    {
        #region Constants
        public const int CKH_MONOTONIC_COUNTER = 0x00000001;
        /// <summary>
        /// The display in the clock is called "time" and is composed of 16 numeric digits followed by a 
        /// single character paddings with the '\0' character.
        /// The first eight digits are "YYYYMMDD" (year, month, and day) and the second six are "HHMMSS" 
        /// (hour, minute, and second). The last two digits are always zero.
        /// </summary>
        public const int CKH_CLOCK = 0x00000002;
        public const int CKH_USER_INTERFACE = 0x00000003;
        public const int CKH_VENDOR_DEFINED = unchecked((int)0x80000000);
        #endregion

        #region Constructor
        internal HardwareFeature(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
        } 
        #endregion

        #region IHardwareFeature Members
        public int FeatureType
        {
            get { return (int)Attributes[CKA.HW_FEATURE_TYPE].AttributeValue; }
        }

        public byte[] FeatureValue
        {
            get { return (byte[])Attributes[CKA.VALUE].AttributeValue;}
        }
        #endregion
    }
}
