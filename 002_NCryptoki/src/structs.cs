/*
 * Declares a class that cannot be instantiated from outside, and the argument block that
 * ProcessStructCall hands to native code, laid out in declared order with 1-byte packing.
 */
using System;
using System.Runtime.InteropServices;

internal sealed class LibraryUtility
{
	private LibraryUtility()
	{
	}
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
internal sealed class InitializeArgs
{
	public IntPtr CreateMutex = IntPtr.Zero;

	public IntPtr DestroyMutex = IntPtr.Zero;

	public IntPtr LockMutex = IntPtr.Zero;

	public IntPtr UnlockMutex = IntPtr.Zero;

	public uint flags;

	public IntPtr reservedPointer = IntPtr.Zero;

	public InitializeArgs()
	{
	}
}
