/*
 * Owns one opened native module. Each constructor opens the library through
 * NativeLibraryLoader.OpenLibrary and then fills the functions table. It uses LoadFunctionList, or
 * LoadFunctionSymbols when useFunctionList is false. Dispose and the finalizer both route to
 * Dispose(bool), the first passing true and suppressing finalization. The nested delegate types
 * describe native call signatures as cdecl functions returning an int result code, so native
 * function pointers can be called through delegates of these shapes.
 */
using System;
using System.Runtime.InteropServices;

internal sealed partial class NativeModule : IDisposable
{
	private bool disposed;

	private NativeFunctions functions;

	/// <summary>
	/// Stays zero until OpenLibrary succeeds. OpenLibrary throws rather than returning zero, so
	/// once a constructor passes that call this holds a live library handle.
	/// </summary>
	private IntPtr libraryHandle = IntPtr.Zero;

	/// <summary>
	/// Behaves like the two-argument constructor with useFunctionList true; a null path is rejected
	/// before anything is loaded.
	/// </summary>
	internal NativeModule(string path)
	{
		if (path == null)
		{
			throw new ArgumentNullException(StringResources.ResolveString(-473715664));
		}
		libraryHandle = NativeLibraryLoader.OpenLibrary(path);
		LoadFunctionList(out functions);
	}

	internal NativeModule(string path, bool useFunctionList)
	{
		if (path == null)
		{
			throw new ArgumentNullException(StringResources.ResolveString(-473715664));
		}
		libraryHandle = NativeLibraryLoader.OpenLibrary(path);
		// The flag only chooses how the functions table is filled; the library is opened the same
		// way in both cases.
		if (useFunctionList)
		{
			LoadFunctionList(out functions);
		}
		else
		{
			LoadFunctionSymbols(out functions);
		}
	}

	public void Dispose()
	{
		Dispose(true);
		// Suppressing finalization after explicit disposal keeps the finalizer from running
		// Dispose a second time.
		GC.SuppressFinalize(this);
	}

	~NativeModule()
	{
		// Passes false, the standard signal that the call comes from the finalizer thread, where
		// other managed objects may already be finalized.
		Dispose(false);
	}

	/// <summary>
	/// InitializeArgs is a class, so it is marshalled as a pointer to its sequential layout, and a
	/// null reference reaches native code as a null pointer.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ProcessStructCall(InitializeArgs initArgs);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int HandleCall(IntPtr pointer);

	/// <summary>
	/// A ref struct is passed by pointer and copied back after the call, so the native side can
	/// fill in its fields.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int StructRefCall(ref NativeInfo info);

	/// <summary>
	/// The int[] list is blittable, so it is pinned and passed as a pointer and native writes land
	/// directly in it. Count carries the capacity in and the number of entries out. The bool
	/// parameter marshals as a 4-byte value by default.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int BoolArrayCall(bool tokenPresent, int[] list, ref int count);

	/// <summary>
	/// The out IntPtr receives a pointer written by native code; its prior managed value is not
	/// passed in.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int OutHandleCall(out IntPtr pointer);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int IntStructRefCall(int handle, ref NativeSlotInfo info);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int SlotStructCall(int handle, ref NativeTokenInfo info);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int SlotArrayCall(int handle, int[] list, ref int count);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int SlotPairStructCall(int handle, int type, ref NativeMechanismInfo info);

	/// <summary>
	/// Byte arrays go as pointers to their first element, with separate length arguments that must
	/// not exceed the array sizes; a null array is passed as a null pointer.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ByteBufferPairCall(int handle, byte[] data, int dataLength, byte[] label);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ByteBufferPairLenCall(int handle, byte[] oldData, int oldLength, byte[] newData, int newLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ByteBufferCall(int handle, byte[] data, int dataLength);

	/// <summary>
	/// application and notify are passed through as raw pointers, while ref int session lets native
	/// code write its result back.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int HandlePairOutCall(int handle, int flags, IntPtr application, IntPtr notify, ref int session);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int SessionCall(int handle);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int SessionCloseCall(int handle);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int SessionStructCall(int handle, ref NativeSessionInfo info);

	/// <summary>
	/// In the byte[] plus ref int pairs, outputLength carries the buffer size in and the produced
	/// size out. PKCS#11 also allows a null output so that only the required size comes back.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ByteBufferOutCall(int handle, byte[] output, ref int outputLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int SessionByteCall(int handle, int type, byte[] data, int dataLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ByteBufferFlagsCall(int handle, byte[] data, int dataLength, int key, int secondKey);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int SlotCall(int handle);

	/// <summary>
	/// A NativeAttribute[] without [In][Out] is marshalled toward native code; element changes are
	/// only guaranteed to come back when the element type is blittable.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int SlotListOutCall(int handle, NativeAttribute[] template, int count, ref int objectHandle);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int SlotListCountCall(int handle, int objectHandle, NativeAttribute[] template, int count, ref int newHandle);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int IntPairCall(int handle, int value);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int IntPairOutCall(int handle, int value, ref int result);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ListPairCall(int handle, int objectHandle, NativeAttribute[] template, int count);

	/// <summary>
	/// [In][Out] makes the marshaller copy the elements back after the call, so values that native
	/// code writes into the template reach the managed array.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ListInOutCall(int handle, int objectHandle, [In][Out] NativeAttribute[] template, int count);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ListCall(int handle, NativeAttribute[] template, int count);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int IntArrayOutCall(int handle, int[] list, int maxCount, ref int count);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int LoginCall(int handle);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int AttributeTemplateCall(int handle, ref NativeMechanism mechanism, int key);

	/// <summary>
	/// DigestOutCall and the later delegates with the same parameter list are still distinct types,
	/// so a delegate of one cannot be assigned to a variable of another.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int DigestOutCall(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int BufferOutCall(int handle, byte[] output, ref int outputLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int EncryptOutCall(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int FindObjectsCall(int handle, ref NativeMechanism mechanism, int key);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int DecryptOutCall(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int SignOutCall(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int VerifyOutCall(int handle, byte[] output, ref int outputLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int AttributeGetCall(int handle, ref NativeMechanism mechanism);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ByteInitCall(int handle, byte[] data, int dataLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int DigestUpdateCall(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int SessionIntCall(int handle, int value);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int RandomOutCall(int handle, byte[] output, ref int outputLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ObjectCreateCall(int handle, ref NativeMechanism mechanism, int key);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int WrapOutCall(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int SeedCall(int handle, byte[] data, int dataLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int UnwrapCall(int handle, ref NativeMechanism mechanism, int key);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int CopyOutCall(int handle, byte[] output, ref int outputLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int GenerateOutCall(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int DeriveCall(int handle, ref NativeMechanism mechanism, int key);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ByteBufferPairInCall(int handle, byte[] data, int dataLength, byte[] other, int otherLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int UpdateCall(int handle, byte[] data, int dataLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int FinalizeCall(int handle, byte[] data, int dataLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int RecoverOutCall(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ObjectQueryCall(int handle, ref NativeMechanism mechanism, int key);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int GenerateKeyPairCall(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int SeedRandomCall(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ProbeCall(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ReseedCall(int handle, byte[] data, int dataLength, byte[] output, ref int outputLength);

	/// <summary>
	/// ref NativeMechanism is passed by pointer, and key receives a value written by native code.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ObjectListOutCall(int handle, ref NativeMechanism mechanism, NativeAttribute[] template, int count, ref int key);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ObjectByteOutCall(int handle, ref NativeMechanism mechanism, int wrappingKey, int key, byte[] output, ref int outputLength);

	/// <summary>
	/// Each template has its own count, and the two trailing ref ints are both written back by
	/// native code.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ObjectListPairCall(int handle, ref NativeMechanism mechanism, NativeAttribute[] publicTemplate, int publicCount, NativeAttribute[] privateTemplate, int privateCount, ref int publicKey, ref int privateKey);

	/// <summary>
	/// Each count must match its array's length; the marshaller does not check one against the
	/// other.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ObjectByteListCall(int handle, ref NativeMechanism mechanism, int unwrappingKey, byte[] data, int dataLength, NativeAttribute[] template, int count, ref int key);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ObjectListCountCall(int handle, ref NativeMechanism mechanism, int baseKey, NativeAttribute[] template, int count, ref int key);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ByteInputCall(int handle, byte[] data, int dataLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ByteInputAltCall(int handle, byte[] data, int dataLength);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int FinalizeSessionCall(int handle);

	/// <summary>
	/// flags and reserved go in by value; only slot is written back.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int SlotInfoCall(int flags, ref int slot, IntPtr reserved);

	/// <summary>
	/// This has the same single-int shape as SessionCall, SlotCall and LoginCall, yet it is a
	/// separate type.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int ShutdownCall(int handle);
}
