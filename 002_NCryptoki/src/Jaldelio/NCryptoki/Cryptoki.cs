/*
 * Binds a managed proxy to a native PKCS#11 library and forwards the library-wide calls to it.
 * Attach must run first, either directly or through the string constructor, because every other
 * member uses the proxy it creates. The lifecycle methods return CKR_ codes. WaitForSlotEvent,
 * Info, Slots and ActiveSlots throw CryptokiException instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Entry point of the library. Attaches to a native PKCS#11 library and gives access to its slots.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("7EC26C78-4297-43e0-BDBC-5477362D8C53")]
    [ComVisible(true)]
    public class Cryptoki : ICryptoki
    {
        #region Constants
        public const int CKF_DONT_BLOCK = 0x00000001;
        #endregion

        #region Private Members/Fields
        /// <summary>
        /// Null until Attach runs. Each call to Attach replaces it with a new proxy.
        /// </summary>
        private INCryptokiMngd m_ncryptoki;
        private string m_strCryptokiLib;
        private CryptokiInfo m_info;
        /// <summary>
        /// Static, so every Cryptoki instance shares it. Set it before Attach, because Attach
        /// passes the current values to the proxy.
        /// </summary>
        private static string s_strLicensee;
        private static string s_strProductKey;
        #endregion

        #region Constructors
        public Cryptoki()
        {
        }

        /// <summary>
        /// Attaches at once and turns a non-CKR_OK result into a CryptokiException, whereas Attach
        /// only returns the code.
        /// </summary>
        public Cryptoki(string cryptokilib)
        {
            int ret = Attach(cryptokilib);
            if (ret != CryptokiException.CKR_OK)
                throw new CryptokiException(ret);
        }
        #endregion

        #region License
        public static string Licensee
        {
            get { return s_strLicensee; }
            set { s_strLicensee = value; }
        }

        public static string ProductKey
        {
            get { return s_strProductKey; }
            set { s_strProductKey = value; }
        }

        public void SetLicenseInfo(string licensee, string productKey)
        {
            s_strLicensee = licensee;
            s_strProductKey = productKey;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Each call adds one more global Trace listener, so calling it twice writes trace output
        /// to both files.
        /// </summary>
        public static void SetLogFile(string logFile)
        {
            Trace.Listeners.Add(new TextWriterTraceListener(logFile));
        }

        public int Attach(string cryptokilib)
        {
            m_ncryptoki = new NativeCryptokiProxy();
            m_strCryptokiLib = cryptokilib;
            return m_ncryptoki.Attach2NativeCryptoki(cryptokilib, s_strLicensee, s_strProductKey);
        }

        public int Detach()
        {
            return m_ncryptoki.Detach();
        }

        public int Initialize()
        {
            return Initialize(false);
        }

        public int Initialize(bool multithreading)
        {
            // A failure code is returned unchanged and success returns CKR_OK, so the result
            // always equals the native return code.
            int ret = m_ncryptoki.C_Initialize(multithreading);
            if (ret != CryptokiException.CKR_OK)
                return ret;
            return CryptokiException.CKR_OK;
        }

        public int Finalize(IntPtr reserved)
        {
            return m_ncryptoki.C_Finalize(reserved);
        }

        public int Finalize()
        {
            return m_ncryptoki.C_Finalize(IntPtr.Zero);
        }

        public Slot WaitForSlotEvent(int flags)
        {
            int nSlot;
            // The returned slot id is resolved by reading the full slot list again through Slots.
            int ret = m_ncryptoki.C_WaitForSlotEvent(flags, out nSlot);
            if (ret != CryptokiException.CKR_OK)
                throw new CryptokiException(ret);
            return Slots.GetSlot(nSlot);
        }
        #endregion

        #region Properties
        public string AttachedCryptokiLib
        {
            get { return m_strCryptokiLib; }
        }

        public CryptokiInfo Info
        {
            get
            {
                // Fetched once and cached. On failure the cache is reset to null, so the next read
                // calls C_GetInfo again instead of returning a half-filled object.
                if (m_info == null)
                {
                    m_info = new CryptokiInfo();
                    int ret = m_ncryptoki.C_GetInfo(m_info);
                    if (ret != CryptokiException.CKR_OK)
                    {
                        m_info = null;
                        throw new CryptokiException(ret);
                    }
                }
                return m_info;
            }
        }

        public SlotList Slots
        {
            get
            {
                // Built anew on every read. Passing false lists every slot, whether or not it
                // holds a token.
                List<Slot> slots = new List<Slot>();
                int ret = m_ncryptoki.C_GetSlotList(false, slots);
                if (ret != CryptokiException.CKR_OK)
                    throw new CryptokiException(ret);
                return new SlotList(slots);
            }
        }

        public SlotList ActiveSlots
        {
            get
            {
                List<Slot> slots = new List<Slot>();
                // Passing true asks for only the slots that hold a token.
                int ret = m_ncryptoki.C_GetSlotList(true, slots);
                if (ret != CryptokiException.CKR_OK)
                    throw new CryptokiException(ret);
                return new SlotList(slots);
            }
        }
        #endregion

        #region COM Registration
        /// <summary>
        /// Empty hooks that COM runs during registration and unregistration.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
        }

        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
        }
        #endregion
    }
}
