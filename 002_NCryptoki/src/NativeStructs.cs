/*
 * Managed mirrors of PKCS#11 structures used when calling the library: attribute and mechanism
 * descriptors, version pairs, and the info records for the library, slots, tokens, mechanisms and
 * sessions. Every struct is laid out sequentially with Pack = 1, so fields sit back to back with
 * no padding, and the fixed-size byte arrays are copied inline.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct NativeAttribute
{
	public int type;
	/// <summary>
	/// Points to unmanaged memory of ulValueLen bytes; the struct itself has no code to own or free
	/// it.
	/// </summary>
	public IntPtr pValue;
	public int ulValueLen;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct NativeMechanism
{
	public int mechanism;
	public IntPtr pParameter;
	public int ulParameterLen;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct NativeVersion
{
	public byte major;
	public byte minor;

	public override string ToString()
	{
		// Prints the two numbers joined by a dot without padding, so major 2 and minor 1 gives
		// "2.1".
		return major + "." + minor;
	}
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct NativeInfo
{
	public NativeVersion cryptokiVersion;
	/// <summary>
	/// Exactly 32 bytes are copied inline, with no terminator handling; turning them into text is
	/// left to callers.
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
	public byte[] manufacturerID;
	public int flags;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
	public byte[] libraryDescription;
	public NativeVersion libraryVersion;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct NativeSlotInfo
{
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
	public byte[] slotDescription;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
	public byte[] manufacturerID;
	public int flags;
	public NativeVersion hardwareVersion;
	public NativeVersion firmwareVersion;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct NativeTokenInfo
{
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
	public byte[] label;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
	public byte[] manufacturerID;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	public byte[] model;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	public byte[] serialNumber;
	public int flags;
	public int maxSessionCount;
	public int sessionCount;
	public int maxRwSessionCount;
	public int rwSessionCount;
	public int maxPinLen;
	public int minPinLen;
	public int totalPublicMemory;
	public int freePublicMemory;
	public int totalPrivateMemory;
	public int freePrivateMemory;
	public NativeVersion hardwareVersion;
	public NativeVersion firmwareVersion;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	public byte[] utcTime;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct NativeMechanismInfo
{
	public int minKeySize;
	public int maxKeySize;
	public int flags;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct NativeSessionInfo
{
	public int slotID;
	public int state;
	public int flags;
	public int deviceError;
}
