using NativeInterop;
using System.Runtime.InteropServices;

// The EM reader, the datagram handlers and the conversion of an EM file to a GSF file.
// Offsets: shared/design.md.
internal partial class Module1
{
	internal unsafe static void OpenGsfFile(GsfCppContext* e, sbyte* filename, int mode)
	{
		ResetGsfState(e);
		*(int*)e = gsfOpen(filename, mode, (int*)((byte*)e + 3824));
	}
}
