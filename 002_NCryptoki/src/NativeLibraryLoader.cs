/*
 * Loads and unloads native shared libraries and looks up their exported symbols. It uses dlopen,
 * dlclose and dlsym when the platform reports Unix or MacOSX, and the kernel32 functions
 * otherwise. The handle returned by OpenLibrary is what LookupSymbol and CloseLibrary expect.
 * Failures surface either as a Win32Exception built from the last Win32 error or as an
 * InternalException carrying the dlerror text when there is one. The remaining helpers allocate,
 * fill, read and free unmanaged HGlobal memory through Marshal, rejecting zero pointers, null
 * objects and negative sizes first.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Jaldelio.NCryptoki;

internal sealed class NativeLibraryLoader
{
	/// <summary>
	/// SetLastError lets Marshal.GetLastWin32Error return the failure code afterwards, and turning
	/// BestFitMapping off stops unmappable characters in the ANSI path from being silently
	/// replaced.
	/// </summary>
	[DllImport("kernel32", BestFitMapping = false, EntryPoint = "LoadLibrary", SetLastError = true)]
	internal static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)] string fileName);

	[DllImport("kernel32", EntryPoint = "FreeLibrary", SetLastError = true)]
	internal static extern bool FreeLibrary(IntPtr module);

	[DllImport("kernel32", BestFitMapping = false, EntryPoint = "GetProcAddress", SetLastError = true)]
	internal static extern IntPtr GetProcAddress(IntPtr module, [MarshalAs(UnmanagedType.LPStr)] string procName);

	[DllImport("libdl", CallingConvention = CallingConvention.Cdecl, EntryPoint = "dlerror")]
	internal static extern IntPtr dlerror();

	[DllImport("libdl", BestFitMapping = false, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "dlopen")]
	internal static extern IntPtr dlopen(string fileName, int flags);

	[DllImport("libdl", CallingConvention = CallingConvention.Cdecl, EntryPoint = "dlclose")]
	internal static extern int dlclose(IntPtr handle);

	[DllImport("libdl", BestFitMapping = false, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "dlsym")]
	internal static extern IntPtr dlsym(IntPtr handle, string symbol);

	internal static IntPtr OpenLibrary(string path)
	{
		if (path == null)
		{
			throw new ArgumentNullException(StringResources.ResolveString(-473717142));
		}
		IntPtr handle = IntPtr.Zero;
		PlatformID platform = Environment.OSVersion.Platform;
		if (platform == PlatformID.Unix || platform == PlatformID.MacOSX)
		{
			// Flag 2 is RTLD_NOW on Linux and macOS, so every undefined symbol is resolved before
			// dlopen returns and a missing one fails here rather than on first use.
			handle = dlopen(path, 2);
			if (handle == IntPtr.Zero)
			{
				IntPtr error = dlerror();
				if (error != IntPtr.Zero)
				{
					throw new InternalException(string.Format(StringResources.ResolveString(-473717221), Marshal.PtrToStringAnsi(error)));
				}
				throw new InternalException(StringResources.ResolveString(-473717191));
			}
		}
		else
		{
			handle = LoadLibrary(path);
			if (handle == IntPtr.Zero)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
		}
		return handle;
	}

	internal static void CloseLibrary(IntPtr handle)
	{
		if (handle == IntPtr.Zero)
		{
			throw new ArgumentNullException(StringResources.ResolveString(-473716780));
		}
		PlatformID platform = Environment.OSVersion.Platform;
		if (platform == PlatformID.Unix || platform == PlatformID.MacOSX)
		{
			if (dlclose(handle) != 0)
			{
				IntPtr error = dlerror();
				if (error != IntPtr.Zero)
				{
					throw new InternalException(string.Format(StringResources.ResolveString(-473716792), Marshal.PtrToStringAnsi(error)));
				}
				throw new InternalException(StringResources.ResolveString(-473716756));
			}
		}
		else if (!FreeLibrary(handle))
		{
			throw new Win32Exception(Marshal.GetLastWin32Error());
		}
	}

	internal static IntPtr LookupSymbol(IntPtr handle, string name)
	{
		if (handle == IntPtr.Zero)
		{
			throw new ArgumentNullException(StringResources.ResolveString(-473716780));
		}
		if (name == null)
		{
			throw new ArgumentNullException(StringResources.ResolveString(-473716851));
		}
		IntPtr symbol = IntPtr.Zero;
		PlatformID platform = Environment.OSVersion.Platform;
		if (platform == PlatformID.Unix || platform == PlatformID.MacOSX)
		{
			// This first dlerror call clears any earlier error. dlsym can legitimately return
			// null, so success is judged by calling dlerror after the lookup rather than by the
			// returned pointer.
			dlerror();
			symbol = dlsym(handle, name);
			IntPtr error = dlerror();
			if (error != IntPtr.Zero)
			{
				throw new InternalException(string.Format(StringResources.ResolveString(-473716802), Marshal.PtrToStringAnsi(error)));
			}
		}
		else
		{
			symbol = GetProcAddress(handle, name);
			if (symbol == IntPtr.Zero)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
		}
		return symbol;
	}

	/// <summary>
	/// The memory is zero-filled by copying in a fresh array of size bytes. A size of 0 is
	/// accepted, and the buffer must later be released with FreeBuffer.
	/// </summary>
	internal static IntPtr AllocateBuffer(int size)
	{
		if (size < 0)
		{
			throw new ArgumentException(StringResources.ResolveString(-473716924), StringResources.ResolveString(-473716882));
		}
		IntPtr buffer = Allocate(size);
		WriteBytes(buffer, new byte[size]);
		return buffer;
	}

	/// <summary>
	/// Resetting the caller's variable to zero turns a second call into a no-op instead of a second
	/// free.
	/// </summary>
	internal static void FreeBuffer(ref IntPtr buffer)
	{
		if (buffer != IntPtr.Zero)
		{
			Release(buffer);
			buffer = IntPtr.Zero;
		}
	}

	internal static int SizeOfType(Type type)
	{
		if (type == null)
		{
			throw new ArgumentNullException(StringResources.ResolveString(-473716965));
		}
		return Marshal.SizeOf(type);
	}

	internal static void WriteBytes(IntPtr buffer, byte[] data)
	{
		if (buffer == IntPtr.Zero)
		{
			throw new ArgumentNullException(StringResources.ResolveString(-473716977));
		}
		if (data == null)
		{
			throw new ArgumentNullException(StringResources.ResolveString(-473716934));
		}
		// Copies all of data with no bounds check, so the buffer must hold at least data.Length
		// bytes.
		Marshal.Copy(data, 0, buffer, data.Length);
	}

	internal static void WriteStructure(IntPtr buffer, object structure)
	{
		if (buffer == IntPtr.Zero)
		{
			throw new ArgumentNullException(StringResources.ResolveString(-473716977));
		}
		if (structure == null)
		{
			throw new ArgumentNullException(StringResources.ResolveString(-473716956));
		}
		// Passing false means any structure already in the buffer is overwritten without first
		// freeing its own unmanaged fields.
		Marshal.StructureToPtr(structure, buffer, false);
	}

	internal static byte[] ReadBytes(IntPtr buffer, int length)
	{
		if (buffer == IntPtr.Zero)
		{
			throw new ArgumentNullException(StringResources.ResolveString(-473716977));
		}
		if (length < 0)
		{
			throw new ArgumentException(StringResources.ResolveString(-473716924), StringResources.ResolveString(-473716882));
		}
		byte[] data = new byte[length];
		// A length of 0 yields an empty array.
		Marshal.Copy(buffer, data, 0, length);
		return data;
	}

	internal static object ReadStructureAs(IntPtr buffer, Type type)
	{
		if (buffer == IntPtr.Zero)
		{
			throw new ArgumentNullException(StringResources.ResolveString(-473716977));
		}
		if (type == null)
		{
			throw new ArgumentNullException(StringResources.ResolveString(-473716965));
		}
		return Marshal.PtrToStructure(buffer, type);
	}

	internal static void ReadStructureInto(IntPtr buffer, object structure)
	{
		if (buffer == IntPtr.Zero)
		{
			throw new ArgumentNullException(StringResources.ResolveString(-473716977));
		}
		if (structure == null)
		{
			throw new ArgumentNullException(StringResources.ResolveString(-473716956));
		}
		// Fills the existing object from the buffer; this overload needs a formatted class, not a
		// boxed value type.
		Marshal.PtrToStructure(buffer, structure);
	}

	private static IntPtr Allocate(int size)
	{
		return Marshal.AllocHGlobal(size);
	}

	private static void Release(IntPtr buffer)
	{
		Marshal.FreeHGlobal(buffer);
	}
}
