/*
 * Defines the abstract contract for token operations, the Key object that reads its key
 * attributes, two KEA key types, an exception type and a queued file logger. Every INCryptokiMngd
 * method returns an int status and hands back results through out parameters or caller-supplied
 * collections. A Key receives an INCryptokiMngd instance in its constructor and passes it to the
 * Storage base, and its properties read values from the inherited Attributes collection by CKA
 * index. Logging runs from the static LogWriter.Log through the lazily created Instance into
 * WriteToLog. WriteToLog queues Log entries under a lock and flushes them to files named by date.
 * The #define symbols apply to this file only, since C# scopes them per file.
 */
#define SUPPORTED_FULLTRUST
#define SUPPORTED_VISTA
#define SUPPORTED_XPSP2
#define USECT

using System;
using System.Security;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;

namespace Jaldelio.NCryptoki
{
	/// <summary>
	/// Abstract operation set whose methods mirror the PKCS#11 C_ function names. Each method
	/// returns an int status code, so callers must check it and should not rely on exceptions.
	/// Output arrives through out parameters or through the IList, List or ICollection arguments
	/// passed in.
	/// </summary>
	public abstract class INCryptokiMngd
	{
		public abstract int Attach2NativeCryptoki(string strCryptokiLib, string strLicensee, string strProductKey);

		public abstract int Detach();

		public abstract int C_Initialize(bool multithreading);

		public abstract int C_Finalize(IntPtr ptr);

		public abstract int C_GetInfo(CryptokiInfo pInfo);

		public abstract int C_GetSlotList(bool tokenPresent, ICollection<Slot> slotList);

		public abstract int C_GetSlotInfo(int slotID, SlotInfo info);

		public abstract int C_GetTokenInfo(int slotID, TokenInfo tinfo);

		public abstract int C_WaitForSlotEvent(int flags, out int slotID);

		public abstract int C_GetMechanismList(int slotID, List<int> mechList);

		public abstract int C_GetMechanismInfo(int slotID, int type, MechanismInfo mechInfo);

		public abstract int C_OpenSession(int slotID, int flags, out int phSession);

		public abstract int C_GetSessionInfo(int hSession, SessionInfo info);

		public abstract int C_CloseSession(int hSession);

		public abstract int C_CloseAllSessions(int slotid);

		public abstract int C_SetPIN(int hSession, IList<byte> oldpin, IList<byte> newpin);

		public abstract int C_SetPIN(int hSession, string oldpin, string newpin);

		public abstract int C_InitPIN(int hSession, IList<byte> pin);

		public abstract int C_Login(int hSession, int userType, IList<byte> pin);

		public abstract int C_Login(int hSession, int userType, string pin);

		public abstract int C_Logout(int hSession);

		public abstract int C_CreateObject(int hSession, ICollection attrsColl, out int hObject);

		public abstract int C_DestroyObject(int hSession, int hObject);

		public abstract int C_CopyObject(int hSession, int hObject, ICollection attrsColl, out int phObject);

		public abstract int C_FindObjectsInit(int hSession, ICollection attrsColl);

		public abstract int C_FindObjects(int hSession, int wanted, List<int> hObjects);

		public abstract int C_FindObjectsFinal(int hSession);

		public abstract int C_GetObjectSize(int hSession, int hObject, out int pSize); // unsigned long 

		// Get Value
		public abstract int C_GetAttributeValue(int hSession, int hObject, ICollection attrsColl);

		// Set Value
		public abstract int C_SetAttributeValue(int hSession, int hObject, ICollection attrsColl);

		public abstract int C_DigestInit(int hSession, Mechanism mech);

		public abstract int C_DigestUpdate(int hSession, IList<byte> part);

		public abstract int C_DigestFinal(int hSession, IList<byte> digest);

		public abstract int C_Digest(int hSession, IList<byte> data, IList<byte> digest);

		public abstract int C_SignInit(int hSession, Mechanism mech, int hKey);

		public abstract int C_SignUpdate(int hSession, IList<byte> part);

		public abstract int C_SignFinal(int hSession, IList<byte> signature);

		public abstract int C_Sign(int hSession, IList<byte> data, IList<byte> signature);

		public abstract int C_SignRecoverInit(int hSession, Mechanism mech, int hKey);

		public abstract int C_SignRecover(int hSession, IList<byte> data, IList<byte> signature);

		public abstract int C_VerifyInit(int hSession, Mechanism mech, int hKey);

		public abstract int C_VerifyUpdate(int hSession, IList<byte> part);

		public abstract int C_VerifyFinal(int hSession, IList<byte> signature);

		public abstract int C_Verify(int hSession, IList<byte> data, IList<byte> signature);

		public abstract int C_VerifyRecoverInit(int hSession, Mechanism mech, int hKey);

		public abstract int C_VerifyRecover(int hSession, IList<byte> data, IList<byte> signature);

		public abstract int C_EncryptInit(int hSession, Mechanism mech, int hKey);

		public abstract int C_EncryptUpdate(int hSession, IList<byte> part, IList<byte> encrypt);

		public abstract int C_EncryptFinal(int hSession, IList<byte> digest);

		public abstract int C_Encrypt(int hSession, IList<byte> data, IList<byte> encrypt);

		public abstract int C_DigestEncryptUpdate(int hSession, IList<byte> part, IList<byte> encrypt);

		public abstract int C_SignEncryptUpdate(int hSession, IList<byte> part, IList<byte> encrypt);

		public abstract int C_DecryptInit(int hSession, Mechanism mech, int hKey);

		public abstract int C_DecryptUpdate(int hSession, IList<byte> part, IList<byte> decrypt);

		public abstract int C_DecryptDigestUpdate(int hSession, IList<byte> part, IList<byte> decrypt);

		public abstract int C_DecryptFinal(int hSession, IList<byte> digest);

		public abstract int C_Decrypt(int hSession, IList<byte> data, IList<byte> decrypt);

		public abstract int C_DecryptVerifyUpdate(int hSession, IList<byte> part, IList<byte> decrypt);

		public abstract int C_WrapKey(int hSession, Mechanism mech, int hWrappingKey, int hKey,
								IList<byte> wrapepdKey);

		public abstract int C_UnwrapKey(int hSession, Mechanism pMechanism, int hUnwrappingKey, IList<byte> pWrappedKey,
								 ICollection attrsColl, out int hKey);

		public abstract int C_DigestKey(int hSession, int hKey);

		public abstract int C_DeriveKey(int hSession, Mechanism pMechanism, int hBaseKey, ICollection pTemplate, out int phKey);

		public abstract int C_GenerateKey(int hSession, Mechanism pMechanism, ICollection pTemplate, out int phKey);

		public abstract int C_GenerateKeyPair(int hSession, Mechanism pMechanism, ICollection pubKeyAttrsColl,
									   ICollection priKeyAttrsColl, out int phPubKey, out int phPriKey);

		public abstract int C_CancelFunction(int hSession);

		public abstract int C_GetFunctionStatus(int hSession);

		public abstract int C_InitToken(int slotID, IList<byte> pin, string label);

		public abstract int C_GenerateRandom(int hSession, IList<byte> random, int len);

		public abstract int C_SeedRandom(int hSession, IList<byte> pSeed);

		public abstract int C_GetOperationState(int hSession, IList<byte> pOperationState);

		public abstract int C_SetOperationState(int hSession, IList<byte> pOperationState, int hEncryptionKey, int hAuthenticationKey);
	}


	/// <summary>
	/// Summary description for Key.
	/// </summary>
	[ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), GuidAttribute("E57237C7-E478-42ba-BC70-A8120AC82549")]
	public class Key : Jaldelio.NCryptoki.Storage, Jaldelio.NCryptoki.IKey
	{
		/// <summary>
		/// CKK_ key-type constants. KeyTypeName and KeyGenMechanismTypeName find names by
		/// reflecting over these public static fields, so any new public static member of Key must
		/// be an int field.
		/// </summary>
		public const int CKK_RSA = 0x00000000;
		public const int CKK_DSA = 0x00000001;
		public const int CKK_DH = 0x00000002;
		/// <summary>
		/// CKK_ECDSA and CKK_EC share the value 3, so a lookup of 3 can return either name.
		/// </summary>
		public const int CKK_ECDSA = 0x00000003;
		public const int CKK_EC = 0x00000003;

		public const int CKK_X9_42_DH = 0x00000004;
		public const int CKK_KEA = 0x00000005;
		public const int CKK_GENERIC_SECRET = 0x00000010;
		public const int CKK_RC2 = 0x00000011;
		public const int CKK_RC4 = 0x00000012;
		public const int CKK_DES = 0x00000013;
		public const int CKK_DES2 = 0x00000014;
		public const int CKK_DES3 = 0x00000015;
		public const int CKK_CAST = 0x00000016;
		public const int CKK_CAST3 = 0x00000017;
		public const int CKK_CAST5 = 0x00000018;
		/// <summary>
		/// CKK_CAST128 repeats the value of CKK_CAST5, so both names can match 0x18.
		/// </summary>
		public const int CKK_CAST128 = 0x00000018;
		public const int CKK_RC5 = 0x00000019;
		public const int CKK_IDEA = 0x0000001A;
		public const int CKK_SKIPJACK = 0x0000001B;
		public const int CKK_BATON = 0x0000001C;
		public const int CKK_JUNIPER = 0x0000001D;
		public const int CKK_CDMF = 0x0000001E;
		public const int CKK_AES = 0x0000001F;

		public const int CKK_BLOWFISH = 0x00000020;
		public const int CKK_TWOFISH = 0x00000021;

		public const int CKK_GOSTR3410 = 0x00000030;
		public const int CKK_GOSTR3411 = 0x00000031;
		public const int CKK_GOST28147 = 0x00000032;

		/// <summary>
		/// unchecked is needed because 0x80000000 is above int.MaxValue; the field holds
		/// int.MinValue.
		/// </summary>
		public const int CKK_VENDOR_DEFINED = unchecked((int)0x80000000);

		/// <summary>
		/// Internal constructor: only code in this assembly creates keys. All three arguments go
		/// unchanged to the Storage base.
		/// </summary>
		internal Key(int nSession, int nObject, Jaldelio.NCryptoki.INCryptokiMngd m_ncryptoki)
			: base(nSession, nObject, m_ncryptoki)
		{
		}

		public int KeyType
		{
			get
			{
				// Unboxes the KEY_TYPE attribute value straight to int, so the stored value must
				// be a boxed int.
				return (int)Attributes[CKA.KEY_TYPE].AttributeValue;
			}
		}

		public string KeyTypeName
		{
			get
			{
				// Reverse lookup of a constant name from its value. Every public static member of
				// Key is read as a field and compared with KeyType. The first match in GetMembers
				// order wins, and reflection does not promise that order. For example, a value of
				// 0x1F matches CKK_AES, and Substring(4) strips "CKK_" to give "AES".
				Type t = typeof(Key);
				MemberInfo[] mInfo = t.GetMembers(BindingFlags.Public | BindingFlags.Static);
				int rcv = KeyType;
				foreach (MemberInfo mi in mInfo)
				{
					string name = mi.Name.Replace("Class_", String.Empty);
					int keytype =
						(int)t.InvokeMember(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.GetField, null,
											null, null);
					if (rcv == keytype)
					{
						return name.Substring(4);
					}
				}
				// Fallback when no constant matches. For example, a value of 0x80000001 formats as
				// "<OID(0x80000001)>".
				return "<OID" + String.Format("(0x{0:X8})", rcv) + ">";
			}
		}

		public int KeyGenMechanismType
		{
			get
			{
				return (int)Attributes[CKA.KEY_GEN_MECHANISM].AttributeValue;
			}
		}

		public string KeyGenMechanismTypeName
		{
			get
			{
				// Looks up the mechanism value among Key's own public static constants, in the
				// same way as KeyTypeName. It returns the first equal constant name without its
				// first four characters, or the same <OID(...)> text when nothing matches.
				Type t = typeof(Key);
				MemberInfo[] mInfo = t.GetMembers(BindingFlags.Public | BindingFlags.Static);
				int rcv = KeyGenMechanismType;
				foreach (MemberInfo mi in mInfo)
				{
					string name = mi.Name.Replace("Class_", String.Empty);
					int keygenmechtype =
						(int)t.InvokeMember(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.GetField, null,
											null, null);
					if (rcv == keygenmechtype)
					{
						return name.Substring(4);
					}
				}
				return "<OID" + String.Format("(0x{0:X8})", rcv) + ">";
			}
		}

		public Byte[] ID
		{
			get
			{
				// Returns the attribute value cast to byte[], with no copy made in this getter.
				return (byte[])Attributes[CKA.ID].AttributeValue;
			}
		}

		public String StartDate
		{
			get
			{
				// Both date getters return the attribute value cast to string. A value of any
				// other type throws InvalidCastException.
				return (string)Attributes[CKA.START_DATE].AttributeValue;
			}
		}

		public String EndDate
		{
			get
			{
				return (string)Attributes[CKA.END_DATE].AttributeValue;
			}
		}

		public Boolean Derive
		{
			get
			{
				// Unboxes to bool, so the DERIVE and LOCAL attribute values must be boxed bools.
				return (bool)Attributes[CKA.DERIVE].AttributeValue;
			}
		}

		public Boolean Local
		{
			get
			{
				return (bool)Attributes[CKA.LOCAL].AttributeValue;
			}
		}

		public override String ToString()
		{
			// Gives, for example, "AES Key: " followed by the Label inherited from Storage.
			return KeyTypeName + " Key: " + Label;
		}

	}   // Key


	/// <summary>
	/// Summary description for KEAPrivateKey.
	/// </summary>
	[ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), GuidAttribute("505B1F81-1089-4227-8F91-6776790D1526")]
	public class KEAPrivateKey : DSAPrivateKey
	{
		/// <summary>
		/// Adds nothing to its DSA base and only forwards the constructor arguments.
		/// </summary>
		internal KEAPrivateKey(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
			: base(nSession, nObject, m_ncryptoki)
		{
		}
	}

	[ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), GuidAttribute("8B588B67-2547-4789-8C84-D71FE1235200")]
	public class KEAPublicKey : DSAPublicKey
	{
		internal KEAPublicKey(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
			: base(nSession, nObject, m_ncryptoki)
		{
		}
	}


	/// <summary>
	/// ApplicationException subtype that carries only a message.
	/// </summary>
	public class InternalException : ApplicationException
	{
		public InternalException(string msg)
			: base(msg)
		{ }


	}

	/// <summary>
	/// Summary description for Log.
	/// </summary>
	public class Log
	{
		#region Fields - Data Member

		string m_message;
		string m_logTimeStr;
		string m_logDateStr;

		#endregion

		#region Constructor

		/// <summary>
		/// The date and time strings are taken from two separate DateTime.Now reads. LogDate has
		/// the compact yyyyMMdd form used in the file name, and LogTime is the readable stamp
		/// written inside each line.
		/// </summary>
		public Log(string message)
		{
			Message = message;
			LogDate = DateTime.Now.ToString("yyyyMMdd");
			LogTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
		}

		#endregion

		#region Properties
		public string Message
		{
			get
			{
				return m_message;
			}

			set
			{
				m_message = value;
			}
		}

		public string LogTime
		{
			get
			{
				return m_logTimeStr;
			}

			set
			{
				m_logTimeStr = value;
			}
		}

		public string LogDate
		{
			get
			{
				return m_logDateStr;
			}

			set
			{
				m_logDateStr = value;
			}
		}

		#endregion
	}

	/// <summary>
	/// Summary description for LogWriter.
	/// </summary>
	public class LogWriter
	{
		#region Fields - Data Member

		/// <summary>
		/// Singleton state. All fields are static and shared by every caller. The queue is created
		/// only alongside the instance in Instance.
		/// </summary>
		private static LogWriter _instance;
		private static Queue<Log> _logQueue;
		private static String _logDir;
		private static string _logFile;
		/// <summary>
		/// Age threshold in seconds, checked by IsTimeExceeded. Left at 0, every check counts as
		/// exceeded.
		/// </summary>
		private static int _maxLogAge;
		/// <summary>
		/// Flush threshold for the queue. Left at 0, every message is written at once, because a
		/// count of 1 is already &gt;= 0.
		/// </summary>
		private static int _logQueueSize;
		/// <summary>
		/// Start of the current age window. It is reset only when IsTimeExceeded returns true.
		/// </summary>
		private static DateTime _lastLogTime = DateTime.Now;

		#endregion

		#region Constructor

		private LogWriter()
		{
		}

		#endregion

		#region Properties

		public static String LogDir
		{
			get
			{
				return _logDir;
			}
			set
			{
				_logDir = value;
			}
		}

		public static string LogFile
		{
			get
			{
				return _logFile;
			}
			set
			{
				_logFile = value;
			}
		}

		public static int MaxLogAge
		{
			get
			{
				return _maxLogAge;
			}
			set
			{
				_maxLogAge = value;
			}
		}

		public static int QueueSize
		{
			get
			{
				return _logQueueSize;
			}
			set
			{
				_logQueueSize = value;
			}
		}

		#endregion

		#region Methods

		public static void Log(string message)
		{
			// Goes through Instance, which creates _logQueue on first use, so the lock in
			// WriteToLog never locks a null queue on this path.
			LogWriter.Instance.WriteToLog(message);
		}

		#endregion

		#region Singleton Implementation

		public static LogWriter Instance
		{

			get
			{
				// Lazy creation: the instance and the queue are created together, under a lock so
				// that two first callers share them, and that pairing is what WriteToLog depends on.
				lock (typeof(LogWriter))
				{
					if (_instance == null)
					{
						_instance = new LogWriter();
						_logQueue = new Queue<Log>();
					}
				}
				return _instance;
			}
		}

		#endregion

		#region Log Writer

		public void WriteToLog(string message)
		{
			// The queue object is the lock, so enqueue and flush from different threads do not
			// interleave.
			lock (_logQueue)
			{
				Log log = new Log(message);
				_logQueue.Enqueue(log);
				// Short-circuit evaluation: when the size test is already true, IsTimeExceeded is
				// not called and the age window is not reset. For example, with QueueSize 10 and
				// MaxLogAge 60, a fifth message at 30 s stays queued, while a sixth message at 61
				// s flushes all six and restarts the window. Queued messages reach disk only
				// during a later WriteToLog call.
				if (_logQueue.Count >= QueueSize || IsTimeExceeded())
				{
					FlushLog();
				}
			}
		}

		#endregion

		#region Util

		private bool IsTimeExceeded()
		{
			if ((DateTime.Now - _lastLogTime).TotalSeconds >= MaxLogAge)
			{
				// Resets the window when the age is exceeded, so the next time-based flush needs
				// another full MaxLogAge seconds.
				_lastLogTime = DateTime.Now;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Runs only inside WriteToLog's lock. It drains the whole queue in FIFO order.
		/// </summary>
		private void FlushLog()
		{
			while (_logQueue.Count > 0)
			{
				Log log = _logQueue.Dequeue();
				// The path is plain string concatenation, so LogDir must end with a directory
				// separator. For example, LogDir "logs\" and LogFile "trace.txt" give "logs\" +
				// LogDate + ".trace.txt". Entries with different LogDate values go to different
				// files. The file is opened in append mode for each entry and closed again before
				// the next one. An IO exception here leaves the remaining entries in the queue.
				using (FileStream fs = File.Open(LogDir + log.LogDate + "." + LogFile, FileMode.Append, FileAccess.Write))
				{
					using (StreamWriter sw = new StreamWriter(fs))
					{
						sw.WriteLine(String.Format("[{0}]: {1}", log.LogTime, log.Message));
					}
				}
			}
		}

		#endregion
	}

}   // namespace
