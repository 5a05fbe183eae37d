/*
 * Carries a PKCS#11 return code as an exception and turns codes into names. The CKR_ constants
 * hold the return codes plus three more values in the vendor range, and the constructors store the
 * code in both ErrorCode and HResult. ErrorString finds the CKR_ constant with the same value by
 * reflection; if none matches, it asks Win32Exception for a system message. GetErrorString applies
 * the same lookup to a bare code. Callers throughout the wrappers compare native results with
 * CKR_OK and throw this type with the failing code.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Represents an errors specified by an errorcode. This exception is raised
    /// if a nonzero errorcode is returned by the Native PKCS#11 Library depending
    /// on the type of error.
    /// </summary>
    [ComVisible(true)]
    public class CryptokiException : ApplicationException
    {
        #region Constants
        //Return codes as defined in PKCS#11
        public const int CKR_OK = 0x00000000;
        /// <summary>
        /// ErrorString returns the name of the first field whose value matches, so two fields
        /// sharing a value would make the result depend on reflection order.
        /// </summary>
        public const int CKR_CANCEL = 0x00000001;
        public const int CKR_HOST_MEMORY = 0x00000002;
        public const int CKR_SLOT_ID_INVALID = 0x00000003;
        public const int CKR_GENERAL_ERROR = 0x00000005;
        public const int CKR_FUNCTION_FAILED = 0x00000006;
        public const int CKR_ARGUMENTS_BAD = 0x00000007;
        public const int CKR_NO_EVENT = 0x00000008;
        public const int CKR_NEED_TO_CREATE_THREADS = 0x00000009;
        public const int CKR_CANT_LOCK = 0x0000000A;
        public const int CKR_ATTRIBUTE_READ_ONLY = 0x00000010;
        public const int CKR_ATTRIBUTE_SENSITIVE = 0x00000011;
        public const int CKR_ATTRIBUTE_TYPE_INVALID = 0x00000012;
        public const int CKR_ATTRIBUTE_VALUE_INVALID = 0x00000013;
        public const int CKR_DATA_INVALID = 0x00000020;
        public const int CKR_DATA_LEN_RANGE = 0x00000021;
        public const int CKR_DEVICE_ERROR = 0x00000030;
        public const int CKR_DEVICE_MEMORY = 0x00000031;
        public const int CKR_DEVICE_REMOVED = 0x00000032;
        public const int CKR_ENCRYPTED_DATA_INVALID = 0x00000040;
        public const int CKR_ENCRYPTED_DATA_LEN_RANGE = 0x00000041;
        public const int CKR_FUNCTION_CANCELED = 0x00000050;
        public const int CKR_FUNCTION_NOT_PARALLEL = 0x00000051;
        public const int CKR_FUNCTION_NOT_SUPPORTED = 0x00000054;
        public const int CKR_KEY_HANDLE_INVALID = 0x00000060;
        public const int CKR_KEY_SIZE_RANGE = 0x00000062;
        public const int CKR_KEY_TYPE_INCONSISTENT = 0x00000063;
        public const int CKR_KEY_NOT_NEEDED = 0x00000064;
        public const int CKR_KEY_CHANGED = 0x00000065;
        public const int CKR_KEY_NEEDED = 0x00000066;
        public const int CKR_KEY_INDIGESTIBLE = 0x00000067;
        public const int CKR_KEY_FUNCTION_NOT_PERMITTED = 0x00000068;
        public const int CKR_KEY_NOT_WRAPPABLE = 0x00000069;
        public const int CKR_KEY_UNEXTRACTABLE = 0x0000006A;
        public const int CKR_MECHANISM_INVALID = 0x00000070;
        public const int CKR_MECHANISM_PARAM_INVALID = 0x00000071;
        public const int CKR_OBJECT_HANDLE_INVALID = 0x00000082;
        public const int CKR_OPERATION_ACTIVE = 0x00000090;
        public const int CKR_OPERATION_NOT_INITIALIZED = 0x00000091;
        public const int CKR_PIN_INCORRECT = 0x000000A0;
        public const int CKR_PIN_INVALID = 0x000000A1;
        public const int CKR_PIN_LEN_RANGE = 0x000000A2;
        public const int CKR_PIN_EXPIRED = 0x000000A3;
        public const int CKR_PIN_LOCKED = 0x000000A4;
        public const int CKR_SESSION_CLOSED = 0x000000B0;
        public const int CKR_SESSION_COUNT = 0x000000B1;
        public const int CKR_SESSION_HANDLE_INVALID = 0x000000B3;
        public const int CKR_SESSION_PARALLEL_NOT_SUPPORTED = 0x000000B4;
        public const int CKR_SESSION_READ_ONLY = 0x000000B5;
        public const int CKR_SESSION_EXISTS = 0x000000B6;
        public const int CKR_SESSION_READ_ONLY_EXISTS = 0x000000B7;
        public const int CKR_SESSION_READ_WRITE_SO_EXISTS = 0x000000B8;
        public const int CKR_SIGNATURE_INVALID = 0x000000C0;
        public const int CKR_SIGNATURE_LEN_RANGE = 0x000000C1;
        public const int CKR_TEMPLATE_INCOMPLETE = 0x000000D0;
        public const int CKR_TEMPLATE_INCONSISTENT = 0x000000D1;
        public const int CKR_TOKEN_NOT_PRESENT = 0x000000E0;
        public const int CKR_TOKEN_NOT_RECOGNIZED = 0x000000E1;
        public const int CKR_TOKEN_WRITE_PROTECTED = 0x000000E2;
        public const int CKR_UNWRAPPING_KEY_HANDLE_INVALID = 0x000000F0;
        public const int CKR_UNWRAPPING_KEY_SIZE_RANGE = 0x000000F1;
        public const int CKR_UNWRAPPING_KEY_TYPE_INCONSISTENT = 0x000000F2;
        public const int CKR_USER_ALREADY_LOGGED_IN = 0x00000100;
        public const int CKR_USER_NOT_LOGGED_IN = 0x00000101;
        public const int CKR_USER_PIN_NOT_INITIALIZED = 0x00000102;
        public const int CKR_USER_TYPE_INVALID = 0x00000103;
        public const int CKR_USER_ANOTHER_ALREADY_LOGGED_IN = 0x00000104;
        public const int CKR_USER_TOO_MANY_TYPES = 0x00000105;
        public const int CKR_WRAPPED_KEY_INVALID = 0x00000110;
        public const int CKR_WRAPPED_KEY_LEN_RANGE = 0x00000112;
        public const int CKR_WRAPPING_KEY_HANDLE_INVALID = 0x00000113;
        public const int CKR_WRAPPING_KEY_SIZE_RANGE = 0x00000114;
        public const int CKR_WRAPPING_KEY_TYPE_INCONSISTENT = 0x00000115;
        public const int CKR_RANDOM_SEED_NOT_SUPPORTED = 0x00000120;
        public const int CKR_RANDOM_NO_RNG = 0x00000121;
        public const int CKR_BUFFER_TOO_SMALL = 0x00000150;
        public const int CKR_SAVED_STATE_INVALID = 0x00000160;
        public const int CKR_INFORMATION_SENSITIVE = 0x00000170;
        public const int CKR_STATE_UNSAVEABLE = 0x00000180;
        public const int CKR_CRYPTOKI_NOT_INITIALIZED = 0x00000190;
        public const int CKR_CRYPTOKI_ALREADY_INITIALIZED = 0x00000191;
        public const int CKR_MUTEX_BAD = 0x000001A0;
        public const int CKR_MUTEX_NOT_LOCKED = 0x000001A1;
        public const int CKR_FUNCTION_REJECTED = 0x00000200;
        public const int CKR_VENDOR_DEFINED = unchecked((int)0x80000000);

        //Internal Cryptoki Error in NCryptokiMngd Library
        public const int CKR_INTERNAL_PKCS11_ERROR = unchecked((int)0x8FFFFFFF);
        /// <summary>
        /// Read as unsigned values, all three lie above CKR_VENDOR_DEFINED. As ints they are
        /// negative, which is why the unchecked casts are needed to compile them.
        /// </summary>
        public const int CKR_NCRYPTOKIMNGD_NOT_FOUND = unchecked((int)0x8FFFFFFE);
        public const int CKR_TRIAL_EXPIRED = unchecked((int)0x8FFFFFFD);
        #endregion

        #region Fields
        /// <summary>
        /// Set once in the constructor. Both ErrorCode and the ErrorString lookup read it.
        /// </summary>
        private int m_nErrCode;
        #endregion

        #region Constructors
        /// <summary>
        /// Narrows a 64-bit code by cast. In the default unchecked context the high 32 bits are
        /// dropped, so 0x100000005 becomes 5. The object wrappers use this overload with the long
        /// results of their native calls.
        /// </summary>
        public CryptokiException(long nRes):this((int)nRes)
        {
        }

        /// <summary>
        /// Constructs an Cryptoki exception with the specified error code.
        /// </summary>
        /// <param name="nRes">Error code</param>
        public CryptokiException(int nRes)
            : base("The Cryptoki Operation returned an error. Return value: " + nRes.ToString())
        {
            m_nErrCode = nRes;
            // HResult also gets the code, so COM callers receive it as the failure HRESULT.
            HResult = nRes;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the 32-bit error code.
        /// </summary>
        public int ErrorCode
        {
            get
            {
                return m_nErrCode;
            }
        }

        /// <summary>
        /// Gets the error code description.
        /// </summary>
        public string ErrorString
        {
            get
            {
                // On this class, reflection also returns the static method GetErrorString. It
                // cannot be read as a field, so its InvokeMember call throws and the empty catch
                // skips it.
                Type type = this.GetType();
                foreach (MemberInfo mem in type.GetMembers(BindingFlags.Static | BindingFlags.Public))
                {
                    try
                    {
                        string name = mem.Name;
                        int val = (int)type.InvokeMember(name, (BindingFlags.GetField | BindingFlags.Static | BindingFlags.Public), null, null, null);
                        // On a match the four-character CKR_ prefix is cut: 0xA0 gives
                        // "PIN_INCORRECT", 0 gives "OK", and 0x8FFFFFFD gives "TRIAL_EXPIRED".
                        if (m_nErrCode == val)
                            return name.Substring(4);
                    }
                    catch (Exception) { }
                }
      
                // No constant matched, so the code is passed to Win32Exception and its message
                // text is used. Only an empty message falls through to "UnknowErrorCode ("
                // followed by the code as eight hex digits.
                string s = new Win32Exception(m_nErrCode).Message;
                if (s.Equals(string.Empty))
                    return "UnknowErrorCode (" + string.Format("{0:X8}", m_nErrCode);
                else
                    return s;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Gets the external error string representation for the error code supplied.
        /// </summary>
        /// <param name="nErr">The error code to convert to a string</param>
        /// <returns>The external error string representation.</returns>
        public static string GetErrorString(int nErr)
        {
            // Builds an exception only to reuse ErrorString; it is never thrown.
            CryptokiException e = new CryptokiException(nErr);
            return e.ErrorString;
        }
        #endregion
    }
}
