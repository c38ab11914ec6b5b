/*
 * Gives each native struct a fixed size and no fields, so that sizeof, AllocateZeroed and pointer
 * types work while Module1 reads and writes the contents by byte offset.
 */
using System.Runtime.InteropServices;

// The native structs that Module1 reaches by byte offset (shared/design.md): opaque, sized, no fields.
namespace NativeInterop
{
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct ios_base { }

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct StreamBuffer
	{
		[StructLayout(LayoutKind.Sequential, Size = 8)]
		internal struct sentry { }
	}

	// Holds the crt stand-in's stream: a FILE* and its state flags.
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	internal struct BasicStream { }

	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal struct NativeBuffer { }

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct LocaleHolder { }

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct StreamState { }

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct StringView { }

	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal struct StreamPosition { }

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct NativeRecord { }

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct NativeHandle { }

	[StructLayout(LayoutKind.Sequential, Size = 12)]
	internal struct exception { }

	// The nine ints of struct tm.
	[StructLayout(LayoutKind.Sequential, Size = 36)]
	internal struct TimeStruct { }

	[StructLayout(LayoutKind.Sequential, Size = 16)]
	internal struct t_gsfDataID { }

	[StructLayout(LayoutKind.Sequential, Size = 3232)]
	internal struct t_gsfRecords { }

	/// <summary>
	/// The struct is 69288 bytes, and the stream pointer sits in the last four, at offset 69284.
	/// Its counts and capacities start at zero, which is what lets AppendSample begin each series
	/// at capacity 64.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 69288)]
	internal struct datagram { }

	/// <summary>
	/// The int at offset 0 holds the status from gsfOpen and later calls, 3824 holds the file
	/// handle, and 3248 the record type. 67832 and 67836 hold the ping counter being gathered and
	/// whether a ping is being gathered.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 67844)]
	internal struct GsfCppContext { }

	[StructLayout(LayoutKind.Sequential, Size = 36)]
	internal struct logic_error { }

	[StructLayout(LayoutKind.Sequential, Size = 36)]
	internal struct runtime_error { }

	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct _EXCEPTION_POINTERS { }
}
