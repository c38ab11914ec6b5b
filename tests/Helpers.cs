using System;
using System.Runtime.InteropServices;
using NativeInterop;

// The tests' native helpers.
internal static unsafe class Native
{
	internal static sbyte* Ansi(string text)
	{
		return (sbyte*)Marshal.StringToHGlobalAnsi(text);
	}

	// A zeroed GsfCpp object from the crt heap, opened on the file.
	internal static GsfCppContext* Open(string path, int mode)
	{
		var gsf = (GsfCppContext*)Module1.AllocateMemory((uint)sizeof(GsfCppContext));
		Marshal.Copy(new byte[sizeof(GsfCppContext)], 0, (IntPtr)gsf, sizeof(GsfCppContext));
		Module1.OpenGsfFile(gsf, Ansi(path), mode);
		return gsf;
	}

	internal static T At<T>(GsfCppContext* gsf, int offset) where T : unmanaged
	{
		return *(T*)((byte*)gsf + offset);
	}

	internal static double Array(GsfCppContext* gsf, int offset, int beam)
	{
		return ((double*)*(int*)((byte*)gsf + offset))[beam];
	}
}
