/*
 * Routes every PKCS#11 call to the single native module loaded by Attach. Each C_ method passes
 * its arguments unchanged to the matching delegate in module.Functions and returns the raw CK_RV
 * code, leaving error checks to callers. The module field is static and shared by all callers, so
 * Attach must run before any call; with no module attached, a call dereferences null and throws
 * NullReferenceException. Parameters named handle are a slot ID in the slot and token functions
 * and a session handle in the session ones.
 */
using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki.Native
{
	/// <summary>
	///   The PKCS#11 functions of the attached module.
	/// </summary>
	internal static class PKCS11
	{
		/// <summary>
		/// The one loaded library; null before Attach and after Detach.
		/// </summary>
		private static NativeModule module;

		internal static void Attach(string path)
		{
			// Releasing the previous module first means attaching a second library never leaves
			// the first one loaded.
			Detach();
			module = new NativeModule(path);
		}

		internal static void Detach()
		{
			if (module != null)
			{
				module.Dispose();
				// Clearing the field makes a second Detach a no-op instead of disposing twice.
				module = null;
			}
		}

		internal static int C_Initialize(InitializeArgs initArgs)
		{
			return module.Functions.C_Initialize(initArgs);
		}

		/// <summary>
		/// The standard reserves this argument and requires it to be null.
		/// </summary>
		internal static int C_Finalize(IntPtr pointer)
		{
			return module.Functions.C_Finalize(pointer);
		}

		internal static int C_GetInfo(ref NativeInfo info)
		{
			return module.Functions.C_GetInfo(ref info);
		}

		/// <summary>
		/// count is in and out: in PKCS#11 a call with a null list reports how many slots exist,
		/// and a second call with an array of that length fills it; C_GetMechanismList follows the
		/// same two-call pattern.
		/// </summary>
		internal static int C_GetSlotList(bool tokenPresent, int[] list, ref int count)
		{
			return module.Functions.C_GetSlotList(tokenPresent, list, ref count);
		}

		internal static int C_GetSlotInfo(int handle, ref NativeSlotInfo info)
		{
			return module.Functions.C_GetSlotInfo(handle, ref info);
		}

		internal static int C_GetTokenInfo(int handle, ref NativeTokenInfo info)
		{
			return module.Functions.C_GetTokenInfo(handle, ref info);
		}

		internal static int C_GetMechanismList(int handle, int[] list, ref int count)
		{
			return module.Functions.C_GetMechanismList(handle, list, ref count);
		}

		internal static int C_GetMechanismInfo(int handle, int type, ref NativeMechanismInfo info)
		{
			return module.Functions.C_GetMechanismInfo(handle, type, ref info);
		}

		/// <summary>
		/// data and dataLength hold the security officer PIN; label is the token label, which the
		/// standard defines as 32 bytes padded with blanks.
		/// </summary>
		internal static int C_InitToken(int handle, byte[] data, int dataLength, byte[] label)
		{
			return module.Functions.C_InitToken(handle, data, dataLength, label);
		}

		internal static int C_InitPIN(int handle, byte[] data, int dataLength)
		{
			return module.Functions.C_InitPIN(handle, data, dataLength);
		}

		internal static int C_SetPIN(int handle, byte[] oldData, int oldLength, byte[] newData, int newLength)
		{
			return module.Functions.C_SetPIN(handle, oldData, oldLength, newData, newLength);
		}

		/// <summary>
		/// flags combine values such as Session.CKF_SERIAL_SESSION, which the standard requires,
		/// and CKF_RW_SESSION; the new session handle comes back through session.
		/// </summary>
		internal static int C_OpenSession(int handle, int flags, IntPtr application, IntPtr notify, ref int session)
		{
			return module.Functions.C_OpenSession(handle, flags, application, notify, ref session);
		}

		internal static int C_CloseSession(int handle)
		{
			return module.Functions.C_CloseSession(handle);
		}

		/// <summary>
		/// Unlike C_CloseSession, this takes a slot ID and closes every session the application has
		/// on that slot.
		/// </summary>
		internal static int C_CloseAllSessions(int handle)
		{
			return module.Functions.C_CloseAllSessions(handle);
		}

		internal static int C_GetSessionInfo(int handle, ref NativeSessionInfo info)
		{
			return module.Functions.C_GetSessionInfo(handle, ref info);
		}

		internal static int C_GetOperationState(int handle, byte[] output, ref int outputLength)
		{
			return module.Functions.C_GetOperationState(handle, output, ref outputLength);
		}

		/// <summary>
		/// key and secondKey are the encryption and authentication key handles the saved state may
		/// need; the standard uses 0 when one is not needed.
		/// </summary>
		internal static int C_SetOperationState(int handle, byte[] data, int dataLength, int key, int secondKey)
		{
			return module.Functions.C_SetOperationState(handle, data, dataLength, key, secondKey);
		}

		/// <summary>
		/// type is a user type such as Session.CKU_USER; the PIN arrives as bytes with an explicit
		/// length.
		/// </summary>
		internal static int C_Login(int handle, int type, byte[] data, int dataLength)
		{
			return module.Functions.C_Login(handle, type, data, dataLength);
		}

		internal static int C_Logout(int handle)
		{
			return module.Functions.C_Logout(handle);
		}

		/// <summary>
		/// count is how many entries of template the module reads; the new object's handle is
		/// returned through objectHandle.
		/// </summary>
		internal static int C_CreateObject(int handle, NativeAttribute[] template, int count, ref int objectHandle)
		{
			return module.Functions.C_CreateObject(handle, template, count, ref objectHandle);
		}

		internal static int C_CopyObject(int handle, int objectHandle, NativeAttribute[] template, int count, ref int newHandle)
		{
			return module.Functions.C_CopyObject(handle, objectHandle, template, count, ref newHandle);
		}

		internal static int C_DestroyObject(int handle, int value)
		{
			return module.Functions.C_DestroyObject(handle, value);
		}

		internal static int C_GetObjectSize(int handle, int value, ref int result)
		{
			return module.Functions.C_GetObjectSize(handle, value, ref result);
		}

		/// <summary>
		/// [In][Out] makes the marshaller copy the template back after the call, which is how the
		/// module's values and lengths reach the caller; a first call can learn the lengths and a
		/// second fill buffers of that size.
		/// </summary>
		internal static int C_GetAttributeValue(int handle, int objectHandle, [In][Out] NativeAttribute[] template, int count)
		{
			return module.Functions.C_GetAttributeValue(handle, objectHandle, template, count);
		}

		internal static int C_SetAttributeValue(int handle, int objectHandle, NativeAttribute[] template, int count)
		{
			return module.Functions.C_SetAttributeValue(handle, objectHandle, template, count);
		}

		/// <summary>
		/// Search needs this order on one session: C_FindObjectsInit with the template,
		/// C_FindObjects repeated until count comes back 0, then C_FindObjectsFinal before another
		/// search can start.
		/// </summary>
		internal static int C_FindObjectsInit(int handle, NativeAttribute[] template, int count)
		{
			return module.Functions.C_FindObjectsInit(handle, template, count);
		}

		internal static int C_FindObjects(int handle, int[] list, int maxCount, ref int count)
		{
			// maxCount bounds how many handles go into list; count reports how many were written.
			return module.Functions.C_FindObjects(handle, list, maxCount, ref count);
		}

		internal static int C_FindObjectsFinal(int handle)
		{
			return module.Functions.C_FindObjectsFinal(handle);
		}

		/// <summary>
		/// Encryption, decryption, digest, sign and verify each start with their Init call; a
		/// single-part call, or the Update calls followed by Final, then finishes that operation on
		/// the session.
		/// </summary>
		internal static int C_EncryptInit(int handle, ref NativeMechanism mechanism, int key)
		{
			return module.Functions.C_EncryptInit(handle, ref mechanism, key);
		}

		/// <summary>
		/// outputLength is in and out: it carries the buffer size in and the result length out, and
		/// the standard returns CKR_BUFFER_TOO_SMALL when output is too short or only the size when
		/// output is null.
		/// </summary>
		internal static int C_Encrypt(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength)
		{
			return module.Functions.C_Encrypt(handle, data, dataLength, output, ref outputLength);
		}

		internal static int C_EncryptUpdate(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength)
		{
			return module.Functions.C_EncryptUpdate(handle, data, dataLength, output, ref outputLength);
		}

		internal static int C_EncryptFinal(int handle, byte[] output, ref int outputLength)
		{
			return module.Functions.C_EncryptFinal(handle, output, ref outputLength);
		}

		internal static int C_DecryptInit(int handle, ref NativeMechanism mechanism, int key)
		{
			return module.Functions.C_DecryptInit(handle, ref mechanism, key);
		}

		internal static int C_Decrypt(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength)
		{
			return module.Functions.C_Decrypt(handle, data, dataLength, output, ref outputLength);
		}

		internal static int C_DecryptUpdate(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength)
		{
			return module.Functions.C_DecryptUpdate(handle, data, dataLength, output, ref outputLength);
		}

		internal static int C_DecryptFinal(int handle, byte[] output, ref int outputLength)
		{
			return module.Functions.C_DecryptFinal(handle, output, ref outputLength);
		}

		/// <summary>
		/// Digest needs no key, so unlike the other Init calls this one takes only the mechanism.
		/// </summary>
		internal static int C_DigestInit(int handle, ref NativeMechanism mechanism)
		{
			return module.Functions.C_DigestInit(handle, ref mechanism);
		}

		internal static int C_Digest(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength)
		{
			return module.Functions.C_Digest(handle, data, dataLength, output, ref outputLength);
		}

		internal static int C_DigestUpdate(int handle, byte[] data, int dataLength)
		{
			return module.Functions.C_DigestUpdate(handle, data, dataLength);
		}

		/// <summary>
		/// value is a secret key handle whose bytes are fed into the running digest.
		/// </summary>
		internal static int C_DigestKey(int handle, int value)
		{
			return module.Functions.C_DigestKey(handle, value);
		}

		internal static int C_DigestFinal(int handle, byte[] output, ref int outputLength)
		{
			return module.Functions.C_DigestFinal(handle, output, ref outputLength);
		}

		internal static int C_SignInit(int handle, ref NativeMechanism mechanism, int key)
		{
			return module.Functions.C_SignInit(handle, ref mechanism, key);
		}

		internal static int C_Sign(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength)
		{
			return module.Functions.C_Sign(handle, data, dataLength, output, ref outputLength);
		}

		internal static int C_SignUpdate(int handle, byte[] data, int dataLength)
		{
			return module.Functions.C_SignUpdate(handle, data, dataLength);
		}

		internal static int C_SignFinal(int handle, byte[] output, ref int outputLength)
		{
			return module.Functions.C_SignFinal(handle, output, ref outputLength);
		}

		internal static int C_SignRecoverInit(int handle, ref NativeMechanism mechanism, int key)
		{
			return module.Functions.C_SignRecoverInit(handle, ref mechanism, key);
		}

		internal static int C_SignRecover(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength)
		{
			return module.Functions.C_SignRecover(handle, data, dataLength, output, ref outputLength);
		}

		internal static int C_VerifyInit(int handle, ref NativeMechanism mechanism, int key)
		{
			return module.Functions.C_VerifyInit(handle, ref mechanism, key);
		}

		/// <summary>
		/// other holds the signature; a mismatch is reported only through the returned code, since
		/// this layer throws nothing.
		/// </summary>
		internal static int C_Verify(int handle, byte[] data, int dataLength, byte[] other, int otherLength)
		{
			return module.Functions.C_Verify(handle, data, dataLength, other, otherLength);
		}

		internal static int C_VerifyUpdate(int handle, byte[] data, int dataLength)
		{
			return module.Functions.C_VerifyUpdate(handle, data, dataLength);
		}

		/// <summary>
		/// data here is the signature checked against everything passed to C_VerifyUpdate.
		/// </summary>
		internal static int C_VerifyFinal(int handle, byte[] data, int dataLength)
		{
			return module.Functions.C_VerifyFinal(handle, data, dataLength);
		}

		internal static int C_VerifyRecoverInit(int handle, ref NativeMechanism mechanism, int key)
		{
			return module.Functions.C_VerifyRecoverInit(handle, ref mechanism, key);
		}

		internal static int C_VerifyRecover(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength)
		{
			return module.Functions.C_VerifyRecover(handle, data, dataLength, output, ref outputLength);
		}

		/// <summary>
		/// The four dual-function calls run two operations, each already started with its Init
		/// call, over the same data in one pass.
		/// </summary>
		internal static int C_DigestEncryptUpdate(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength)
		{
			return module.Functions.C_DigestEncryptUpdate(handle, data, dataLength, output, ref outputLength);
		}

		internal static int C_DecryptDigestUpdate(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength)
		{
			return module.Functions.C_DecryptDigestUpdate(handle, data, dataLength, output, ref outputLength);
		}

		internal static int C_SignEncryptUpdate(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength)
		{
			return module.Functions.C_SignEncryptUpdate(handle, data, dataLength, output, ref outputLength);
		}

		internal static int C_DecryptVerifyUpdate(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength)
		{
			return module.Functions.C_DecryptVerifyUpdate(handle, data, dataLength, output, ref outputLength);
		}

		internal static int C_GenerateKey(int handle, ref NativeMechanism mechanism, NativeAttribute[] template, int count, ref int key)
		{
			return module.Functions.C_GenerateKey(handle, ref mechanism, template, count, ref key);
		}

		/// <summary>
		/// Public and private templates are counted separately, and both new handles return through
		/// the ref parameters.
		/// </summary>
		internal static int C_GenerateKeyPair(int handle, ref NativeMechanism mechanism, NativeAttribute[] publicTemplate, int publicCount, NativeAttribute[] privateTemplate, int privateCount, ref int publicKey, ref int privateKey)
		{
			return module.Functions.C_GenerateKeyPair(handle, ref mechanism, publicTemplate, publicCount, privateTemplate, privateCount, ref publicKey, ref privateKey);
		}

		/// <summary>
		/// The same size rule applies: a null output returns the wrapped length in outputLength.
		/// </summary>
		internal static int C_WrapKey(int handle, ref NativeMechanism mechanism, int wrappingKey, int key, byte[] output, ref int outputLength)
		{
			return module.Functions.C_WrapKey(handle, ref mechanism, wrappingKey, key, output, ref outputLength);
		}

		internal static int C_UnwrapKey(int handle, ref NativeMechanism mechanism, int unwrappingKey, byte[] data, int dataLength, NativeAttribute[] template, int count, ref int key)
		{
			return module.Functions.C_UnwrapKey(handle, ref mechanism, unwrappingKey, data, dataLength, template, count, ref key);
		}

		internal static int C_DeriveKey(int handle, ref NativeMechanism mechanism, int baseKey, NativeAttribute[] template, int count, ref int key)
		{
			return module.Functions.C_DeriveKey(handle, ref mechanism, baseKey, template, count, ref key);
		}

		internal static int C_SeedRandom(int handle, byte[] data, int dataLength)
		{
			return module.Functions.C_SeedRandom(handle, data, dataLength);
		}

		/// <summary>
		/// The module writes dataLength random bytes into data, so the array must be at least that
		/// long.
		/// </summary>
		internal static int C_GenerateRandom(int handle, byte[] data, int dataLength)
		{
			return module.Functions.C_GenerateRandom(handle, data, dataLength);
		}

		internal static int C_GetFunctionStatus(int handle)
		{
			return module.Functions.C_GetFunctionStatus(handle);
		}

		/// <summary>
		/// C_GetFunctionStatus and C_CancelFunction are legacy in the standard, which has them
		/// return CKR_FUNCTION_NOT_PARALLEL.
		/// </summary>
		internal static int C_CancelFunction(int handle)
		{
			return module.Functions.C_CancelFunction(handle);
		}

		/// <summary>
		/// flags may hold CKF_DONT_BLOCK to return at once instead of waiting; the slot that
		/// changed comes back through slot, and reserved must be null.
		/// </summary>
		internal static int C_WaitForSlotEvent(int flags, ref int slot, IntPtr reserved)
		{
			return module.Functions.C_WaitForSlotEvent(flags, ref slot, reserved);
		}
	}
}
