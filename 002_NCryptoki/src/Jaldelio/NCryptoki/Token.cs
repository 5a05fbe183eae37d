/*
 * Wraps the token in one slot. Each property read or session open passes the slot's ID to the
 * managed Cryptoki interface. Any return code other than CKR_OK becomes a CryptokiException, and a
 * successful result is wrapped in a library object. TokenInfo is a plain record that the interface
 * fills in field by field.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// The token in a slot.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class Token : IToken
    {
        /// <summary>
        /// Every native call made by this token goes through this shared interface instance.
        /// </summary>
        private INCryptokiMngd m_ncryptoki;
        private Slot m_slot;

        internal Token(Slot slot, INCryptokiMngd ncryptoki)
        {
            m_ncryptoki = ncryptoki;
            m_slot = slot;
        }

        public TokenInfo Info
        {
            get
            {
                // A new TokenInfo is built and queried on every read, so each read gives a
                // separate snapshot and costs one native call.
                TokenInfo info = new TokenInfo();
                int ret = m_ncryptoki.C_GetTokenInfo(m_slot.SlotID, info);
                if (ret != CryptokiException.CKR_OK)
                    throw new CryptokiException(ret);
                return info;
            }
        }

        public MechanismList MechanismList
        {
            get
            {
                // The interface appends the mechanism type codes to this empty list.
                List<int> types = new List<int>();
                int ret = m_ncryptoki.C_GetMechanismList(m_slot.SlotID, types);
                if (ret != CryptokiException.CKR_OK)
                    throw new CryptokiException(ret);
                // The collected type codes go to the MechanismList together with the slot ID and
                // interface they came from.
                return new MechanismList(m_slot.SlotID, types, m_ncryptoki);
            }
        }

        public Session OpenSession(int flags)
        {
            int hSession;
            int ret = m_ncryptoki.C_OpenSession(m_slot.SlotID, flags, out hSession);
            if (ret != CryptokiException.CKR_OK)
                throw new CryptokiException(ret);
            // The Session gets this token, not the slot, along with the native handle. When the
            // open fails, no Session is created.
            return new Session(this, hSession, m_ncryptoki);
        }

        public Slot Slot
        {
            get { return m_slot; }
        }
    }

    /// <summary>
    /// Token-specific information.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class TokenInfo : ITokenInfo
    {
        /// <summary>
        /// The constructor is internal, so only library code creates these, such as the proxy's
        /// C_GetTokenInfo, which sets each property.
        /// </summary>
        internal TokenInfo()
        { }

        public string FirmwareVersion { get; set; }

        public int Flags { get; set; }

        public int FreePrivateMemory { get; set; }

        public int FreePublicMemory { get; set; }

        public string HardwareVersion { get; set; }

        public string Label { get; set; }

        public string ManufacturerID { get; set; }

        public int MaxPINLen { get; set; }

        public int MaxRWSessionCount { get; set; }

        public int MaxSessionCount { get; set; }

        public int MinPINLen { get; set; }

        public string Model { get; set; }

        public int RWSessionCount { get; set; }

        public string SerialNumber { get; set; }

        public int SessionCount { get; set; }

        public int TotalPrivateMemory { get; set; }

        public int TotalPublicMemory { get; set; }

        public string UTCTime { get; set; }
    }
}
