/*
 * Exposes a clock hardware feature. Construction is handed to HardwareFeature, and ClockValue
 * returns the raw CKA_VALUE bytes from the inherited attribute set without parsing them into a
 * date or time.
 */
using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Description of Clock.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("A91F28D3-E485-406c-A773-357069EE2416")]
    [ComVisible(true)]
    public class Clock: HardwareFeature, IClock
    {
        #region Constructor
        internal Clock(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
         }
        #endregion 

        #region IClock Members

        public byte[] ClockValue
        {
            get { return (byte[])Attributes[CKA.VALUE].AttributeValue; }
        }
         #endregion
    }
}
