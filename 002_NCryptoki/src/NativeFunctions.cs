/*
 * Binds a PKCS#11 library's entry points to managed delegates, held in one NativeFunctions object
 * that the module exposes through Functions. LoadFunctionList asks the library's C_GetFunctionList
 * export for its table and marshals it into that class field by field. LoadFunctionSymbols instead
 * looks up each delegate field as an exported symbol of the same name. Both need libraryHandle to
 * refer to a loaded library, and Dispose drops the table and closes that handle once.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

internal sealed partial class NativeModule
{
	/// <summary>
	/// Returns whichever table a loader stored; after Dispose it is null, so callers must not use
	/// it past that point.
	/// </summary>
	internal NativeFunctions Functions
	{
		get { return functions; }
	}

	/// <summary>
	/// The delegate for C_GetFunctionList is built from the raw export. A non-OK return code is
	/// thrown as a CryptokiException before the pointer is read, so the table is only marshalled on
	/// success.
	/// </summary>
	private void LoadFunctionList(out NativeFunctions list)
	{
		OutHandleCall getFunctionList = (OutHandleCall)Marshal.GetDelegateForFunctionPointer(NativeLibraryLoader.LookupSymbol(libraryHandle, "C_GetFunctionList"), typeof(OutHandleCall));
		IntPtr pointer;
		int result = getFunctionList(out pointer);
		if (result != Jaldelio.NCryptoki.CryptokiException.CKR_OK)
		{
			throw new Jaldelio.NCryptoki.CryptokiException(result);
		}
		// PtrToStructure copies the library's table into a new managed object, turning each
		// function pointer into a delegate of the field's declared type.
		list = (NativeFunctions)Marshal.PtrToStructure(pointer, typeof(NativeFunctions));
	}

	/// <summary>
	/// Builds the table without calling into the library. Only delegate-typed fields are filled, so
	/// the major and minor bytes stay zero.
	/// </summary>
	private void LoadFunctionSymbols(out NativeFunctions list)
	{
		list = new NativeFunctions();
		foreach (FieldInfo field in typeof(NativeFunctions).GetFields())
		{
			if (typeof(Delegate).IsAssignableFrom(field.FieldType))
			{
				// The field name is the symbol name, so renaming a field breaks the lookup for
				// that entry.
				field.SetValue(list, Marshal.GetDelegateForFunctionPointer(NativeLibraryLoader.LookupSymbol(libraryHandle, field.Name), field.FieldType));
			}
		}
	}

	private void Dispose(bool disposing)
	{
		// The disposed flag makes repeated calls do nothing, and the handle is zeroed after
		// closing so it is not closed twice.
		if (!disposed)
		{
			functions = null;
			if (libraryHandle != IntPtr.Zero)
			{
				NativeLibraryLoader.CloseLibrary(libraryHandle);
				libraryHandle = IntPtr.Zero;
			}
			disposed = true;
		}
	}
}

/// <summary>
///   CK_FUNCTION_LIST of PKCS#11 v2.20: the version, then one entry per function in the standard's order.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal sealed class NativeFunctions
{
	/// <summary>
	/// With Pack = 1 the first delegate entry starts right after these two bytes, at offset 2, with
	/// no padding.
	/// </summary>
	public byte major;
	public byte minor;
	public NativeModule.ProcessStructCall C_Initialize;
	public NativeModule.HandleCall C_Finalize;
	public NativeModule.StructRefCall C_GetInfo;
	public NativeModule.OutHandleCall C_GetFunctionList;
	public NativeModule.BoolArrayCall C_GetSlotList;
	public NativeModule.IntStructRefCall C_GetSlotInfo;
	public NativeModule.SlotStructCall C_GetTokenInfo;
	public NativeModule.SlotArrayCall C_GetMechanismList;
	public NativeModule.SlotPairStructCall C_GetMechanismInfo;
	public NativeModule.ByteBufferPairCall C_InitToken;
	public NativeModule.ByteBufferCall C_InitPIN;
	public NativeModule.ByteBufferPairLenCall C_SetPIN;
	public NativeModule.HandlePairOutCall C_OpenSession;
	public NativeModule.SessionCall C_CloseSession;
	public NativeModule.SessionCloseCall C_CloseAllSessions;
	public NativeModule.SessionStructCall C_GetSessionInfo;
	public NativeModule.ByteBufferOutCall C_GetOperationState;
	public NativeModule.ByteBufferFlagsCall C_SetOperationState;
	public NativeModule.SessionByteCall C_Login;
	public NativeModule.SlotCall C_Logout;
	public NativeModule.SlotListOutCall C_CreateObject;
	public NativeModule.SlotListCountCall C_CopyObject;
	public NativeModule.IntPairCall C_DestroyObject;
	public NativeModule.IntPairOutCall C_GetObjectSize;
	public NativeModule.ListInOutCall C_GetAttributeValue;
	public NativeModule.ListPairCall C_SetAttributeValue;
	public NativeModule.ListCall C_FindObjectsInit;
	public NativeModule.IntArrayOutCall C_FindObjects;
	public NativeModule.LoginCall C_FindObjectsFinal;
	public NativeModule.AttributeTemplateCall C_EncryptInit;
	public NativeModule.DigestOutCall C_Encrypt;
	public NativeModule.EncryptOutCall C_EncryptUpdate;
	public NativeModule.BufferOutCall C_EncryptFinal;
	public NativeModule.FindObjectsCall C_DecryptInit;
	public NativeModule.DecryptOutCall C_Decrypt;
	public NativeModule.DecryptOutCall C_DecryptUpdate;
	public NativeModule.VerifyOutCall C_DecryptFinal;
	public NativeModule.AttributeGetCall C_DigestInit;
	public NativeModule.DigestUpdateCall C_Digest;
	public NativeModule.ByteInitCall C_DigestUpdate;
	public NativeModule.SessionIntCall C_DigestKey;
	public NativeModule.RandomOutCall C_DigestFinal;
	public NativeModule.ObjectCreateCall C_SignInit;
	public NativeModule.WrapOutCall C_Sign;
	public NativeModule.SeedCall C_SignUpdate;
	public NativeModule.CopyOutCall C_SignFinal;
	public NativeModule.UnwrapCall C_SignRecoverInit;
	public NativeModule.GenerateOutCall C_SignRecover;
	public NativeModule.DeriveCall C_VerifyInit;
	public NativeModule.ByteBufferPairInCall C_Verify;
	public NativeModule.UpdateCall C_VerifyUpdate;
	public NativeModule.FinalizeCall C_VerifyFinal;
	public NativeModule.ObjectQueryCall C_VerifyRecoverInit;
	public NativeModule.RecoverOutCall C_VerifyRecover;
	public NativeModule.GenerateKeyPairCall C_DigestEncryptUpdate;
	public NativeModule.SeedRandomCall C_DecryptDigestUpdate;
	public NativeModule.ProbeCall C_SignEncryptUpdate;
	public NativeModule.ReseedCall C_DecryptVerifyUpdate;
	public NativeModule.ObjectListOutCall C_GenerateKey;
	public NativeModule.ObjectListPairCall C_GenerateKeyPair;
	public NativeModule.ObjectByteOutCall C_WrapKey;
	public NativeModule.ObjectByteListCall C_UnwrapKey;
	public NativeModule.ObjectListCountCall C_DeriveKey;
	public NativeModule.ByteInputCall C_SeedRandom;
	public NativeModule.ByteInputAltCall C_GenerateRandom;
	public NativeModule.FinalizeSessionCall C_GetFunctionStatus;
	public NativeModule.ShutdownCall C_CancelFunction;
	public NativeModule.SlotInfoCall C_WaitForSlotEvent;
}
