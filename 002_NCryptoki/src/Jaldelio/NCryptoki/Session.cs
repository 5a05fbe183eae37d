/*
 * Wraps one session handle opened on a token and sends each request through INCryptokiMngd with
 * that handle. Info and Sign turn a non-OK code into CryptokiException, while Login, Logout, Close
 * and SignInit return the raw code for the caller to check. Sign only works after a successful
 * SignInit on the same session, since the module tracks the active operation per session.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// A session with a token.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class Session
    {
        /// <summary>
        /// Flags for opening a session; the standard requires CKF_SERIAL_SESSION in every
        /// C_OpenSession call.
        /// </summary>
        public const int CKF_RW_SESSION = 0x00000002;
        public const int CKF_SERIAL_SESSION = 0x00000004;
        public const int CKU_USER = 1;

        private INCryptokiMngd m_ncryptoki;
        private Token m_token;
        private int m_nSession;
        private CryptokiObjects m_objects;

        internal Session(Token token, int nSession, INCryptokiMngd ncryptoki)
        {
            m_ncryptoki = ncryptoki;
            m_token = token;
            m_nSession = nSession;
            // The object collection is built once here with the same session handle, so Objects
            // stays tied to this session.
            m_objects = new CryptokiObjects(nSession, ncryptoki);
        }

        public Token Token
        {
            get { return m_token; }
        }

        public CryptokiObjects Objects
        {
            get { return m_objects; }
        }

        public SessionInfo Info
        {
            get
            {
                // A new SessionInfo is made and fetched on every read, so its state reflects the
                // module at that moment.
                SessionInfo info = new SessionInfo();
                int ret = m_ncryptoki.C_GetSessionInfo(m_nSession, info);
                if (ret != CryptokiException.CKR_OK)
                    throw new CryptokiException(ret);
                return info;
            }
        }

        public int Login(int userType, string pin)
        {
            return m_ncryptoki.C_Login(m_nSession, userType, pin);
        }

        public int Logout()
        {
            return m_ncryptoki.C_Logout(m_nSession);
        }

        public int Close()
        {
            return m_ncryptoki.C_CloseSession(m_nSession);
        }

        public int SignInit(Mechanism mechanism, Key key)
        {
            // key.Handle is read here, so a null key throws NullReferenceException before any
            // module call.
            return m_ncryptoki.C_SignInit(m_nSession, mechanism, key.Handle);
        }

        public byte[] Sign(byte[] data)
        {
            // The list starts empty and is passed to C_Sign for the signature bytes, then copied
            // to an array.
            List<byte> signature = new List<byte>();
            int ret = m_ncryptoki.C_Sign(m_nSession, data, signature);
            if (ret != CryptokiException.CKR_OK)
                throw new CryptokiException(ret);
            return signature.ToArray();
        }
    }

    /// <summary>
    /// Session-specific information.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class SessionInfo
    {
        internal SessionInfo()
        { }

        public int SlotID { get; internal set; }

        public int State { get; internal set; }

        public int Flags { get; internal set; }

        public int DeviceError { get; internal set; }
    }
}
