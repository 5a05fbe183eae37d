using System;
using System.Runtime.InteropServices;

internal sealed class LibraryUtility
{
	private LibraryUtility()
	{
	}
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
internal sealed class FunctionList
{
	public IntPtr InitializeFunction = IntPtr.Zero;

	public IntPtr FinalizeFunction = IntPtr.Zero;

	public IntPtr GetInfoFunction = IntPtr.Zero;

	public IntPtr GetFunctionListFunction = IntPtr.Zero;

	public uint flags;

	public IntPtr reservedPointer = IntPtr.Zero;

	public FunctionList()
	{
	}
}
