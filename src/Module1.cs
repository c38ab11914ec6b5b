/*
 * Runs a Windows Forms program together with the native support it needs. It includes lifetime
 * code that starts and stops the C runtime per process and per app domain, extern bindings into
 * the C runtime and a GSF library, and raw-memory helpers that read and write datagram and
 * GsfCppContext structures at fixed byte offsets. Loading goes through InvokeNativeModuleLoad,
 * which counts each load and keeps a failure message in a GC handle. OnAppDomainUnload and
 * OnLoadFailure undo a load, and the last one to finish runs process exit. DispatchDatagram routes
 * each datagram to a converter that fills the GSF context and writes it through WriteGsfRecords,
 * and ResizeGsfBuffers must size the context's arrays before InitializeScaleFactors scans them.
 */
using CrtImplementationDetails;
using em2gsf;
using NativeInterop;
using System;
using System.Diagnostics;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Forms;

internal partial class Module1
{
	/// <summary>
	/// Guard for OnAppDomainUnload. Interlocked.Exchange moves it from 0 to 1, so only the first
	/// caller runs the unload work. ResetExitGuard puts it back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int ExitGuard;

	/// <summary>
	/// FixedAddressValueType keeps this static at one fixed address per app domain, so native code
	/// can hold a pointer to it. ResetStartupState returns it to its default value.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress.State StartupState;

	/// <summary>
	/// Cleared to false by ClearExitPending.
	/// </summary>
	[FixedAddressValueType]
	internal static bool ExitPending;

	[FixedAddressValueType]
	internal static Progress.State ShutdownState;

	/// <summary>
	/// OnAppDomainUnload does nothing while this is 0, so it must be nonzero before unloading can
	/// run any exit callbacks. ResetExitCallbackRegistered sets it back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int ExitCallbackRegistered;

	[FixedAddressValueType]
	internal static Progress.State LoadState;

	[FixedAddressValueType]
	internal static Progress.State UnloadState;

	/// <summary>
	/// Capacity of the app-domain exit list, in entries. _initatexit_app_domain sets it to 32 when
	/// it allocates the list.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	/// <summary>
	/// Slot holding a GC handle as a 32-bit value. GetStoredValue treats 0 as empty.
	/// </summary>
	[FixedAddressValueType]
	internal static GcHandleSlot NativeHandleSlot;

	/// <summary>
	/// Start of the app-domain exit list. _initatexit_app_domain points it at a fresh 128-byte
	/// block.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitbegin_app_domain;

	/// <summary>
	/// End of the used part of the app-domain exit list. It equals the start when the list is
	/// empty, which is how _initatexit_app_domain leaves it.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitend_app_domain;

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public static extern unsafe void* _getFiberPtrId();

	/// <summary>
	/// Bindings from here on call into the native runtime. SetLastError keeps the native error code
	/// available to Marshal.GetLastWin32Error after each call.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("crt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public static extern void _amsg_exit(int code);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void __security_init_cookie();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void Sleep(uint milliseconds);

	/// <summary>
	/// Both overloads take the message that SetGCHandleTarget stored. InvokeNativeModuleLoad passes
	/// the caught exception as the inner exception, or null when the thrown object was not an
	/// Exception.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("crt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void ThrowModuleLoadException(string message, Exception innerException);

	[DllImport("crt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowModuleLoadException(string message);

	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ReportNativeFailure();

	/// <summary>
	/// Used by OnLoadFailure when cleanup itself throws. It carries both the load error and the
	/// cleanup error.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException);

	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void RegisterModuleUninitializer(EventHandler handler);

	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void _cexit();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	public static extern void terminate();

	[DllImport("crt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* pointers);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint NativeStringLength(sbyte* text);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe static extern bool CompareNativeValues(int* left, int* right);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	public static extern int GetNativeStatus();

	/// <summary>
	/// ThisCall bindings take the native object as their first pointer argument, and that object
	/// receives the call.
	/// </summary>
	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe static extern bool IsStreamGood(ios_base* stream);

	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe static extern bool IsStreamFailed(ios_base* stream);

	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern int GetStreamFlags(ios_base* stream);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	public unsafe static extern int StreamWidth(ios_base* stream);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	public unsafe static extern int StreamWidth(ios_base* stream, int width);

	[DllImport("crt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern StreamBuffer* FlushStream(StreamBuffer* stream);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* AllocateStream(BasicStream* stream, uint size);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	public unsafe static extern void DestroyStream(BasicStream* stream);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	public unsafe static extern NativeBuffer* ConstructBuffer(NativeBuffer* buffer);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern NativeBuffer* ConstructBuffer(NativeBuffer* buffer, NativeBuffer* source);

	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void DestroyBuffer(NativeBuffer* buffer);

	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern NativeBuffer* AssignBuffer(NativeBuffer* buffer, sbyte* text, uint count);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern sbyte* GetBufferChars(NativeBuffer* buffer);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint GetBufferLength(NativeBuffer* buffer);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern uint FindInBuffer(NativeBuffer* buffer, NativeBuffer* pattern, uint start);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint FindInBuffer(NativeBuffer* buffer, sbyte* pattern, uint start);

	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern NativeBuffer* SubBuffer(NativeBuffer* buffer, NativeBuffer* result, uint start, uint count);

	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern void SetHolderState(LocaleHolder* holder, int state, [MarshalAs(UnmanagedType.U1)] bool reraise);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void ClearHolderState(LocaleHolder* holder, int state, [MarshalAs(UnmanagedType.U1)] bool reraise);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern StreamState* GetStreamState(LocaleHolder* holder);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern StreamBuffer* WriteInt(StreamBuffer* stream, int value);

	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern StreamBuffer* EndStreamLine(StreamBuffer* stream);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern StringView* ReadChars(StringView* view, sbyte* target, int count);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	public unsafe static extern StringView* SeekView(StringView* view, int offset, int origin);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern StreamPosition* TellPosition(StringView* view, StreamPosition* position);

	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern BasicStream* ConstructStream(BasicStream* stream, int mode);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[return: MarshalAs(UnmanagedType.U1)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern bool IsStreamOpen(BasicStream* stream);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	public unsafe static extern void OpenStream(BasicStream* stream, sbyte* path, int mode, int protection);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void CloseStream(BasicStream* stream);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern NativeRecord* CopyRecord(NativeRecord* target, NativeRecord* source);

	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int PutStateChar(StreamState* state, sbyte value);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern void LockState(StreamState* state);

	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern sbyte GetFillChar(LocaleHolder* holder);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern NativeHandle* CopyHandle(NativeHandle* target, NativeHandle* source);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void UnlockState(StreamState* state);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern StreamBuffer* GetTiedStream(LocaleHolder* holder);

	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void ReleaseStreamBuffer(StreamBuffer* stream);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	public unsafe static extern int PutStateChars(StreamState* state, sbyte* text, int count);

	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern sbyte* GetExceptionMessage(exception* error);

	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[return: MarshalAs(UnmanagedType.U1)]
	public static extern bool IsUncaughtExceptionPending();

	[SuppressUnmanagedCodeSecurity]
	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern sbyte* strncpy(sbyte* destination, sbyte* source, uint count);

	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void exit(int code);

	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void __CxxUnregisterExceptionObject(void* exceptionObject, int state);

	[DllImport("crt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern int __CxxQueryExceptionSize();

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	public unsafe static extern int __CxxDetectRethrow(void* exceptionPointers);

	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int __CxxRegisterExceptionObject(void* exceptionPointers, void* storage);

	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern int __CxxExceptionFilter(void* exceptionPointers, void* type, int adjectives, void* buffer);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern exception* CopyException(exception* target, exception* source);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	public unsafe static extern void FreeMemory(void* block);

	[DllImport("crt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* AllocateMemory(uint size);

	[DllImport("crt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern void* @new(uint size);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	public unsafe static extern void delete(void* block);

	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern void DestroyException(exception* error);

	[DllImport("crt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public unsafe static extern long _mktime64(TimeStruct* time);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern NativeBuffer* ConstructBuffer(NativeBuffer* buffer, sbyte* text);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("crt", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
	public unsafe static extern NativeBuffer* AppendToBuffer(NativeBuffer* buffer, sbyte* text);

	/// <summary>
	/// The GSF functions return an int status. The GsfCppContext helpers store that status in the
	/// context's first int and pass the handle kept at offset 3824.
	/// </summary>
	[DllImport("gsf")]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public unsafe static extern int gsfWrite(int handle, t_gsfDataID* dataId, t_gsfRecords* records);

	[DllImport("gsf")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int gsfSeek(int handle, int option);

	[DllImport("gsf")]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public unsafe static extern int gsfRead(int handle, int recordId, t_gsfDataID* dataId, t_gsfRecords* records, byte* buffer, int bufferSize);

	[DllImport("gsf")]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public static extern int gsfClose(int handle);

	[DllImport("gsf")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int gsfGetNumberRecords(int handle, int recordId);

	[DllImport("crt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern StreamBuffer* WriteBuffer(StreamBuffer* stream, NativeBuffer* buffer);

	/// <summary>
	/// Writes the new file handle through the handle pointer. The other GSF calls need that handle.
	/// </summary>
	[DllImport("gsf")]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public unsafe static extern int gsfOpen(sbyte* fileName, int mode, int* handle);

	[DllImport("crt", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern double fabs(double value);

	/// <summary>
	/// uint.MaxValue is the sentinel for "not set", so any other value, including 0, counts as set.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsDllMainReasonSet()
	{
		return __native_dllmain_reason != uint.MaxValue;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsProcessAttach()
	{
		return __native_dllmain_reason == 1;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsProcessDetach()
	{
		return __native_dllmain_reason == 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsVcclritReasonSet()
	{
		return __native_vcclrit_reason != uint.MaxValue;
	}

	/// <summary>
	/// True unless the DllMain reason is exactly 1 or 0 and the vcclrit reason is still unset. For
	/// example, reason 1 with vcclrit unset gives false, and reason 2 gives true.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsNativeStartupInactive()
	{
		return __native_dllmain_reason == uint.MaxValue || __native_vcclrit_reason != uint.MaxValue || (__native_dllmain_reason != 1 && __native_dllmain_reason != 0);
	}

	internal static unsafe int KeepCookieAlive(void* cookie)
	{
		GC.KeepAlive(2147483647);
		return 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsInitialization()
	{
		// Initialization is needed when the per-process part exists but has not run, or when the
		// native part exists, has not run, and native startup is still uninitialized.
		return HasPerProcess() && !PerProcessInitialized || HasNative() && !NativeInitialized && __native_startup_state == __enative_startup_state.__uninitialized;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsExitFlagSet()
	{
		return ExitCallbackRan;
	}

	internal static void ResetExitCallbackRegistered()
	{
		ExitCallbackRegistered = 0;
	}

	internal static void ResetExitGuard()
	{
		ExitGuard = 0;
	}

	internal static void ClearExitPending()
	{
		ExitPending = false;
	}

	internal static void ResetLoadState()
	{
		LoadState = default(Progress.State);
	}

	internal static void ResetShutdownState()
	{
		ShutdownState = default(Progress.State);
	}

	internal static void ResetUnloadState()
	{
		UnloadState = default(Progress.State);
	}

	internal static void ResetStartupState()
	{
		StartupState = default(Progress.State);
	}

	internal unsafe static void InitializeDefaultAppDomain(LanguageSupport* e)
	{
		// Stores the message first, so that a failure in InitializeProcessExitList can be reported
		// with a description of this step.
		SetGCHandleTarget((NativeHandleBlock*)e, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		InitializeProcessExitList();
	}

	[DebuggerStepThrough]
	internal unsafe static void RegisterUnloadHandler(LanguageSupport* e)
	{
		// Sets the failure message before registering, then hooks OnAppDomainUnload so that
		// unloading runs the exit callbacks.
		SetGCHandleTarget((NativeHandleBlock*)e, "The C++ module failed to load during registration for the unload events.\n");
		RegisterModuleUninitializer(new EventHandler(OnAppDomainUnload));
	}

	internal static void RunAppExitCallback()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// Runs the exit callbacks and then clears the per-process flag. NativeInitialized is cleared
	/// last, so NeedsInitialization reports true again after this returns.
	/// </summary>
	internal unsafe static int OnProcessExit(void* cookie)
	{
		_exit_callback();
		PerProcessInitialized = false;
		// The C runtime is shut down only if the module started it. The startup state is then reset so a
		// later start reinitialises it.
		if (CrtStartedByModule)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.__uninitialized;
			CrtStartedByModule = false;
		}
		NativeInitialized = false;
		return 0;
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[PrePrepareMethod]
	internal static void OnAppDomainUnload(object source, EventArgs arguments)
	{
		// Two gates apply: registration must have happened, and Interlocked.Exchange lets only the
		// first caller through. The decrement result is taken before the app callback runs, and
		// the app domain that brings LoadCount to 0 is the only one that runs process exit.
		if (ExitCallbackRegistered != 0 && Interlocked.Exchange(ref ExitGuard, 1) == 0)
		{
			bool flag = Interlocked.Decrement(ref LoadCount) == 0;
			_app_exit_callback();
			if (flag)
			{
				RunProcessExit();
			}
		}
	}

	/// <summary>
	/// Undoes the load count that InvokeNativeModuleLoad added. If this cleanup throws, the error
	/// is wrapped together with the original one instead of replacing it.
	/// </summary>
	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void OnLoadFailure(LanguageSupport* e, Exception innerException)
	{
		try
		{
			bool flag = Interlocked.Decrement(ref LoadCount) == 0;
			RunAppExitCallback();
			if (flag)
			{
				RunProcessExit();
			}
		}
		catch (Exception ex)
		{
			ThrowNestedModuleLoadException(innerException, ex);
		}
		catch
		{
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal unsafe static void InvokeNativeModuleLoad(LanguageSupport* e)
	{
		// Records whether LoadCount was incremented, so the catch blocks call OnLoadFailure only
		// when there is a count to undo.
		bool flag = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetGCHandleTarget((NativeHandleBlock*)e, "The C++ module failed to load.\n");
			// The increment sits in the finally of an empty try inside a constrained region. A
			// finally block is not cut short by a thread abort, so the counter and the flag always
			// change together.
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref LoadCount);
				flag = true;
			}
			InitializeModule(e);
		}
		catch (Exception ex)
		{
			if (flag)
			{
				OnLoadFailure(e, ex);
			}
			// By this point the message in the handle names the last step that began, so the
			// thrown exception describes where loading stopped.
			ThrowModuleLoadException(GetGCHandleTarget((NativeHandleBlock*)e), ex);
		}
		catch
		{
			if (flag)
			{
				OnLoadFailure(e, null);
			}
			ThrowModuleLoadException(GetGCHandleTarget((NativeHandleBlock*)e), null);
		}
	}

	internal unsafe static LanguageSupport* AllocateNativeHandle(LanguageSupport* e)
	{
		AllocGCHandle((NativeHandleBlock*)e);
		return e;
	}

	internal unsafe static void FreeNativeHandle(LanguageSupport* e)
	{
		FreeGCHandle((NativeHandleBlock*)e);
	}

	[DebuggerStepThrough]
	internal unsafe static NativeHandleBlock* AllocGCHandle(NativeHandleBlock* e)
	{
		// Allocates a handle with no target yet and keeps its 32-bit value in the first int of the
		// block. Set/GetGCHandleTarget and FreeGCHandle later rebuild the handle from that int.
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
		*(int*)e = (int)intPtr;
		return e;
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeGCHandle(NativeHandleBlock* e)
	{
		// Frees the handle and zeroes the stored int, so the block no longer refers to a freed
		// handle.
		IntPtr intPtr = new IntPtr(*(int*)e);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Free();
		*(int*)e = 0;
	}

	[DebuggerStepThrough]
	internal unsafe static NativeHandleBlock* SetGCHandleTarget(NativeHandleBlock* e, string value)
	{
		// Replaces the handle's target with the message string. Each load step overwrites the
		// previous message.
		IntPtr intPtr = new IntPtr(*(int*)e);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Target = value;
		return e;
	}

	internal unsafe static string GetGCHandleTarget(NativeHandleBlock* e)
	{
		IntPtr intPtr = new IntPtr(*(int*)e);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (string)gCHandle.Target;
	}

	internal unsafe static void RegisterAtExitCallback()
	{
		// Adds ExitCallback to the app-domain exit list, so it runs when the domain's exit
		// callbacks run.
		_atexit_m_appdomain((delegate*<void>)(&ExitCallback));
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool EnsureAtExitTable()
	{
		// Prepares the table only when it is not ready, then checks again. A preparation that
		// fails leaves the result false.
		if (!IsAtExitTableReady())
		{
			PrepareAtExitTable();
		}
		return IsAtExitTableReady();
	}

	[DebuggerStepThrough]
	internal unsafe static int _initatexit_m()
	{
		int result = 0;
		if (EnsureAtExitTable())
		{
			// 128 bytes hold 32 entries of 4 bytes, which matches the recorded size of 32. Setting
			// begin and end to the same address marks the list as empty.
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			__onexitbegin_m = (delegate*<void>*)intPtr.ToPointer();
			__onexitend_m = __onexitbegin_m;
			__exit_list_size_m = 32u;
			result = 1;
		}
		return result;
	}

	[DebuggerStepThrough]
	internal unsafe static int _initatexit_app_domain()
	{
		// Allocates the same way as _initatexit_m, but returns 1 whether or not the table became
		// ready.
		if (EnsureAtExitTable())
		{
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			__onexitbegin_app_domain = (delegate*<void>*)intPtr.ToPointer();
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	[DebuggerStepThrough]
	internal unsafe static void ResetAndStoreValue(GcHandleSlot* e, object value)
	{
		*(int*)e = 0;
		StoreValue(e, value);
	}

	[DebuggerStepThrough]
	internal unsafe static ValueType GetStoredValue(GcHandleSlot* e)
	{
		// A stored value of 0 means no handle, and null is returned. Otherwise the value is
		// rebuilt into a GCHandle and returned boxed.
		uint num = (uint)(*(int*)e);
		if (num != 0)
		{
			IntPtr intPtr = new IntPtr(num);
			return GCHandle.FromIntPtr(intPtr);
		}
		return null;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		return typeof(ThisModule).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
	{
		ModuleHandle moduleHandle = GetThisModuleHandle();
		// The pointer's value is used as a metadata token. It is resolved to a method in this
		// module, and that method's native entry point is returned.
		IntPtr intPtr = moduleHandle.ResolveMethodHandle((int)(void*)methodToken).GetFunctionPointer();
		return (delegate*<void*>)intPtr.ToPointer();
	}

	internal unsafe static long ToUnixTime(TimeStruct* _Tm)
	{
		long result = _mktime64(_Tm);
		return result;
	}

	internal unsafe static sbyte* GetLogicErrorMessage(logic_error* e)
	{
		// The message buffer sits 12 bytes into the error object. The runtime_error version below
		// reads the same place.
		sbyte* result = GetBufferChars((NativeBuffer*)((byte*)e + 12));
		return result;
	}

	internal unsafe static sbyte* GetRuntimeErrorMessage(runtime_error* e)
	{
		sbyte* result = GetBufferChars((NativeBuffer*)((byte*)e + 12));
		return result;
	}

	internal unsafe static void ReleaseDatagramStream(datagram* e)
	{
		// Closes the stream whose pointer is kept at offset 69284. EnsureDatagramCapacity reads
		// from that same stream.
		CloseStream((BasicStream*)*(int*)((byte*)e + 69284));
	}

	internal unsafe static void FreeDatagramBuffers(datagram* e)
	{
		// Each slot is freed only when nonzero, so a datagram whose buffers were never allocated
		// passes through without freeing null. The last slot, at offset 24, is the read buffer
		// that EnsureDatagramCapacity grows.
		if (*(int*)((byte*)e + 68528) != 0)
		{
			FreeMemory((void*)*(int*)((byte*)e + 68528));
		}
		if (*(int*)((byte*)e + 68560) != 0)
		{
			FreeMemory((void*)*(int*)((byte*)e + 68560));
		}
		if (*(int*)((byte*)e + 68556) != 0)
		{
			FreeMemory((void*)*(int*)((byte*)e + 68556));
		}
		if (*(int*)((byte*)e + 68552) != 0)
		{
			FreeMemory((void*)*(int*)((byte*)e + 68552));
		}
		if (*(int*)((byte*)e + 68544) != 0)
		{
			FreeMemory((void*)*(int*)((byte*)e + 68544));
		}
		if (*(int*)((byte*)e + 68) != 0)
		{
			FreeMemory((void*)*(int*)((byte*)e + 68));
		}
		if (*(int*)((byte*)e + 124) != 0)
		{
			FreeMemory((void*)*(int*)((byte*)e + 124));
		}
		if (*(int*)((byte*)e + 176) != 0)
		{
			FreeMemory((void*)*(int*)((byte*)e + 176));
		}
		if (*(int*)((byte*)e + 180) != 0)
		{
			FreeMemory((void*)*(int*)((byte*)e + 180));
		}
		if (*(int*)((byte*)e + 69276) != 0)
		{
			FreeMemory((void*)*(int*)((byte*)e + 69276));
		}
		if (*(int*)((byte*)e + 69272) != 0)
		{
			FreeMemory((void*)*(int*)((byte*)e + 69272));
		}
		if (*(int*)((byte*)e + 232) != 0)
		{
			FreeMemory((void*)*(int*)((byte*)e + 232));
		}
		if (*(int*)((byte*)e + 68448) != 0)
		{
			FreeMemory((void*)*(int*)((byte*)e + 68448));
		}
		if (*(int*)((byte*)e + 68488) != 0)
		{
			FreeMemory((void*)*(int*)((byte*)e + 68488));
		}
		if (*(int*)((byte*)e + 68376) != 0)
		{
			FreeMemory((void*)*(int*)((byte*)e + 68376));
		}
		if (*(int*)((byte*)e + 68408) != 0)
		{
			FreeMemory((void*)*(int*)((byte*)e + 68408));
		}
		if (*(int*)((byte*)e + 24) != 0)
		{
			FreeMemory((void*)*(int*)((byte*)e + 24));
		}
	}

	internal unsafe static void NoOpDatagramHook(datagram* e)
	{
	}

	internal unsafe static void ProcessDatagramSize(datagram* e)
	{
		// Reads the first 32-bit value from the start of the file. A value over 64000 sets the
		// byte at offset 1 to 1 and the value is read again from the start. The file is rewound at
		// the end, so later reads begin at the start again.
		RewindDatagramFile(e);
		uint num = ReadUInt32(e);
		if (num > 64000)
		{
			*((byte*)e + 1) = 1;
			RewindDatagramFile(e);
			num = ReadUInt32(e);
		}
		RewindDatagramFile(e);
	}

	internal unsafe static sbyte* EnsureDatagramCapacity(datagram* e, int value)
	{
		// Negative lengths become 0. The buffer at offset 24 only grows: with capacity 100, a
		// request for 250 frees it and allocates exactly 250 bytes, and a later request for 80
		// reuses that space.
		if (value < 0)
		{
			value = 0;
		}
		if (value > *(int*)((byte*)e + 28))
		{
			FreeMemory((void*)*(int*)((byte*)e + 24));
			sbyte* value2 = (sbyte*)AllocateMemory((uint)value);
			*(int*)((byte*)e + 24) = (int)value2;
			// When allocation fails, both the capacity and the read length become 0, so ReadChars
			// reads nothing into the null buffer.
			if (value2 == null)
			{
				value = 0;
			}
			*(int*)((byte*)e + 28) = value;
		}
		// Reads the requested number of bytes from the stream at offset 69284 into the buffer and
		// returns the buffer. Its contents stay valid only until the next call that grows it.
		ReadChars((StringView*)*(int*)((byte*)e + 69284), (sbyte*)*(int*)((byte*)e + 24), value);
		sbyte* result = (sbyte*)*(int*)((byte*)e + 24);
		return result;
	}

	/// <summary>
	/// Same as EnsureDatagramCapacity, but returns the buffer as bytes.
	/// </summary>
	internal unsafe static byte* EnsureDatagramCapacityBytes(datagram* e, int value)
	{
		if (value < 0)
		{
			value = 0;
		}
		if (value > *(int*)((byte*)e + 28))
		{
			FreeMemory((void*)*(int*)((byte*)e + 24));
			sbyte* value2 = (sbyte*)AllocateMemory((uint)value);
			*(int*)((byte*)e + 24) = (int)value2;
			if (value2 == null)
			{
				value = 0;
			}
			*(int*)((byte*)e + 28) = value;
		}
		ReadChars((StringView*)*(int*)((byte*)e + 69284), (sbyte*)*(int*)((byte*)e + 24), value);
		byte* result = (byte*)*(int*)((byte*)e + 24);
		return result;
	}

	internal unsafe static void ReverseBytes(datagram* e, byte* _Buf, int _Count)
	{
		// Swaps pairs from both ends toward the middle. A count of 4 swaps (0,3) and then (1,2).
		// An odd count leaves the middle byte in place, and a count of 0 or 1 swaps nothing.
		int i = 0;
		for (int num = _Count - 1; i < num; i++, num--)
		{
			SwapBytes(_Buf + i, _Buf + num);
		}
	}

	internal unsafe static int ComputeElapsedMilliseconds(datagram* e, uint date, uint milliseconds)
	{
		// The first call caches the date's seconds at offset 16 as a base. Every later result is
		// measured from that base, so a zero cache means the base has not been taken yet.
		if (*(long*)((byte*)e + 16) == 0)
		{
			*(long*)((byte*)e + 16) = DateToSeconds(e, date);
		}
		// Elapsed seconds times 1000 plus the millisecond part. For the base date with 5000 ms
		// this gives 5000. The int cast limits the span to about 24.8 days of milliseconds.
		int result = (int)((DateToSeconds(e, date) - *(long*)((byte*)e + 16)) * 1000 + milliseconds);
		return result;
	}

	/// <summary>
	/// Interpolation search over ascending x of nx entries. It returns the index low with xi
	/// between x[low] and a later neighbour. For x = 0,10,20,30,40 and xi = 25, the first guess is
	/// 4*25/40 = 2.5, which truncates to 2. Since 25 &gt; 20, low becomes 2, and x[4] = 40 &gt;= 25
	/// ends the search with 2.
	/// </summary>
	internal unsafe static int bisection(int* x, int nx, int xi)
	{
		int low = 0;
		int high = nx - 1;
		int iteration = 0;
		for (int span = high - low; span > 1; span = high - low)
		{
			iteration++;
			int mid;
			// After six rounds the interpolated guess is averaged with the plain midpoint. This
			// keeps the search moving when the values are unevenly spread.
			if (iteration > 6)
			{
				mid = (int)((low + 1.0 * (high - low) * (xi - x[low]) / (x[high] - x[low]) + (high + low) / 2.0) / 2.0);
			}
			else
			{
				mid = (int)(low + 1.0 * (high - low) * (xi - x[low]) / (x[high] - x[low]));
			}
			if (xi > x[mid])
			{
				low = mid;
				// Checks two entries ahead. If xi already lies within them, the search stops early
				// instead of narrowing further.
				if (x[low + 2] >= xi)
				{
					high = low + 2;
					break;
				}
			}
			else
			{
				high = mid;
				// On the other side, if the entry just below mid is still at or under xi, then
				// high-1 is the answer.
				if (x[high - 1] <= xi)
				{
					low = high - 1;
					break;
				}
			}
		}
		return low;
	}

	internal unsafe static int linear_interpolate(int* x, int* y, int i, int ri)
	{
		// Integer linear interpolation between points i and i+1. When both x values are equal it
		// returns y[i] to avoid dividing by zero. Example: x = 0,10, y = 100,200, ri = 5 gives
		// 150. The product (ri-x[i])*(y[i+1]-y[i]) is taken in 64 bits, as large spans overflow int.
		int result = ((x[i + 1] != x[i]) ? ((int)(y[i] + (long)(ri - x[i]) * (y[i + 1] - y[i]) / (x[i + 1] - x[i]))) : (y[i]));
		return result;
	}

	internal unsafe static int ComputeStreamOffset(StreamPosition* e)
	{
		// Adds the int at offset 0 to the long at offset 8, truncated to int, giving the position
		// as one int.
		int result = *(int*)e + (int)(*(long*)((byte*)e + 8));
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsSentryOk(StreamBuffer.sentry* e)
	{
		// The sentry's state is the byte at offset 4, and any nonzero value counts as ok.
		bool result = *((byte*)e + 4) != 0;
		return result;
	}

	internal unsafe static void SwapBytes(byte* _Left, byte* _Right)
	{
		byte b = *(_Left);
		*(_Left) = *(_Right);
		*(_Right) = b;
	}

	/// <summary>
	/// Windows Forms needs a single-threaded apartment. Visual styles and the text-rendering
	/// default must be set before the first window is created, and Run blocks until Form1 closes.
	/// </summary>
	[STAThread]
	internal static int Main(string[] args)
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		Application.Run(new Form1());
		return 0;
	}

	internal static double pow(double _X, int _Y)
	{
		// Integer exponent, so ComputeScaleRange gets exact powers of two, for example pow(2.0,
		// 16) = 65536.
		double result = IntegerPower(_X, _Y);
		return result;
	}

	internal unsafe static GsfCppContext* GetGsfCppPointer(GsfCppContext* value)
	{
		return value;
	}

	internal unsafe static void NoOpGsfCppHook(GsfCppContext* value)
	{
	}

	internal unsafe static void CloseGsfFile(GsfCppContext* e)
	{
		try
		{
			*(int*)e = gsfClose(*(int*)((byte*)e + 3824));
		}
		catch (ArgumentException)
		{
		}
	}

	internal unsafe static void ResizeGsfBuffers(GsfCppContext* e, uint size)
	{
		// Existing arrays are freed only when the recorded capacity at offset 67828 is smaller
		// than the request. Each freed slot is zeroed, so the allocation block below runs again.
		if ((uint)(*(int*)((byte*)e + 67828)) < size && *(int*)((byte*)e + 704) != 0)
		{
			FreeMemory((void*)*(int*)((byte*)e + 704));
			*(int*)((byte*)e + 704) = 0;
			FreeMemory((void*)*(int*)((byte*)e + 708));
			*(int*)((byte*)e + 708) = 0;
			FreeMemory((void*)*(int*)((byte*)e + 716));
			*(int*)((byte*)e + 716) = 0;
			FreeMemory((void*)*(int*)((byte*)e + 764));
			*(int*)((byte*)e + 764) = 0;
			FreeMemory((void*)*(int*)((byte*)e + 696));
			*(int*)((byte*)e + 696) = 0;
			FreeMemory((void*)*(int*)((byte*)e + 720));
			*(int*)((byte*)e + 720) = 0;
			FreeMemory((void*)*(int*)((byte*)e + 756));
			*(int*)((byte*)e + 756) = 0;
			FreeMemory((void*)*(int*)((byte*)e + 732));
			*(int*)((byte*)e + 732) = 0;
			FreeMemory((void*)*(int*)((byte*)e + 712));
			*(int*)((byte*)e + 712) = 0;
		}
		// The slot at offset 704 being zero means no arrays exist. Eight double arrays of size*8
		// bytes and one byte array of size bytes are allocated, and the size is recorded as the
		// new capacity.
		if (*(int*)((byte*)e + 704) == 0)
		{
			uint num = size;
			// 536870911 * 8 = 4294967288 still fits in 32 bits, and one more would wrap. Larger
			// sizes ask for uint.MaxValue bytes instead. For example, size 1000 gives 8000 bytes
			// per double array.
			if (num <= 536870911)
			{
				num *= 8;
			}
			else
			{
				num = uint.MaxValue;
			}
			double* value = (double*)AllocateMemory(num);
			*(int*)((byte*)e + 704) = (int)value;
			uint num2 = size;
			if (num2 <= 536870911)
			{
				num2 *= 8;
			}
			else
			{
				num2 = uint.MaxValue;
			}
			double* value2 = (double*)AllocateMemory(num2);
			*(int*)((byte*)e + 708) = (int)value2;
			uint num3 = size;
			if (num3 <= 536870911)
			{
				num3 *= 8;
			}
			else
			{
				num3 = uint.MaxValue;
			}
			double* value3 = (double*)AllocateMemory(num3);
			*(int*)((byte*)e + 716) = (int)value3;
			uint num4 = size;
			if (num4 <= 536870911)
			{
				num4 *= 8;
			}
			else
			{
				num4 = uint.MaxValue;
			}
			double* value4 = (double*)AllocateMemory(num4);
			*(int*)((byte*)e + 764) = (int)value4;
			uint num5 = size;
			if (num5 <= 536870911)
			{
				num5 *= 8;
			}
			else
			{
				num5 = uint.MaxValue;
			}
			double* value5 = (double*)AllocateMemory(num5);
			*(int*)((byte*)e + 696) = (int)value5;
			uint num6 = size;
			if (num6 <= 536870911)
			{
				num6 *= 8;
			}
			else
			{
				num6 = uint.MaxValue;
			}
			double* value6 = (double*)AllocateMemory(num6);
			*(int*)((byte*)e + 720) = (int)value6;
			// This size-byte array is the mask that InitializeScaleFactors passes to
			// ComputeScaleRange.
			byte* value7 = (byte*)AllocateMemory(size);
			*(int*)((byte*)e + 756) = (int)value7;
			uint num7 = size;
			if (num7 <= 536870911)
			{
				num7 *= 8;
			}
			else
			{
				num7 = uint.MaxValue;
			}
			double* value8 = (double*)AllocateMemory(num7);
			*(int*)((byte*)e + 732) = (int)value8;
			uint num8 = size;
			if (num8 <= 536870911)
			{
				num8 *= 8;
			}
			else
			{
				num8 = uint.MaxValue;
			}
			double* value9 = (double*)AllocateMemory(num8);
			*(int*)((byte*)e + 712) = (int)value9;
			*(int*)((byte*)e + 67828) = (int)size;
		}
	}

	internal unsafe static void DispatchDatagram(GsfCppContext* e, datagram* datagramIn)
	{
		// Routes on the type byte at offset 8: 68 goes to depth, 73 to the record converter, 78
		// and 88 to beam, 83 to seabed image, and 85 to sound speed. Any other value is ignored.
		sbyte type = (sbyte)(*((byte*)datagramIn + 8));
		if (type == 68)
		{
			ConvertDepthDatagram(e, datagramIn);
			return;
		}
		if (type == 73)
		{
			ConvertDatagramToRecord(e, datagramIn);
			return;
		}
		if (type == 78 || type == 88)
		{
			ConvertBeamDatagram(e, datagramIn);
			return;
		}
		if (type == 83)
		{
			ConvertSeabedImageDatagram(e, datagramIn);
			return;
		}
		if (type == 85)
		{
			ConvertSoundSpeedDatagram(e, datagramIn);
			return;
		}
	}

	/// <summary>
	/// Reads with record id 0 into the data id at offset 3240, the records at offset 8, and the
	/// 64000-byte buffer at offset 3828. The status goes into the first int.
	/// </summary>
	internal unsafe static void ReadGsfRecord(GsfCppContext* e)
	{
		*(int*)e = gsfRead(*(int*)((byte*)e + 3824), 0, (t_gsfDataID*)((byte*)e + 3240), (t_gsfRecords*)((byte*)e + 8), (byte*)((byte*)e + 3828), 64000);
	}

	internal unsafe static void ReadGsfRecord(GsfCppContext* e, int recordnumber)
	{
		*(int*)e = gsfRead(*(int*)((byte*)e + 3824), recordnumber, (t_gsfDataID*)((byte*)e + 3240), (t_gsfRecords*)((byte*)e + 8), (byte*)((byte*)e + 3828), 64000);
	}

	/// <summary>
	/// Stores the option and record number in the data id's fields at offsets 3248 and 3252 before
	/// reading, so they stay in the context after the read.
	/// </summary>
	internal unsafe static void ReadGsfRecord(GsfCppContext* e, int option, int recordnumber)
	{
		*(int*)((byte*)e + 3248) = option;
		*(int*)((byte*)e + 3252) = recordnumber;
		*(int*)e = gsfRead(*(int*)((byte*)e + 3824), option, (t_gsfDataID*)((byte*)e + 3240), (t_gsfRecords*)((byte*)e + 8), (byte*)((byte*)e + 3828), 64000);
	}

	internal unsafe static void SeekGsfNext(GsfCppContext* e)
	{
		*(int*)e = gsfSeek(*(int*)((byte*)e + 3824), 1);
	}

	internal unsafe static void SkipGsfRecords(GsfCppContext* e, int numberToExclude)
	{
		// Seeks once per excluded record. Only the last status is kept, and a count of 0 or less
		// does nothing.
		for (int i = 0; i < numberToExclude; i++)
		{
			*(int*)e = gsfSeek(*(int*)((byte*)e + 3824), 3);
		}
	}

	internal unsafe static void WriteGsfRecords(GsfCppContext* e)
	{
		*(int*)e = gsfWrite(*(int*)((byte*)e + 3824), (t_gsfDataID*)((byte*)e + 3240), (t_gsfRecords*)((byte*)e + 8));
	}

	internal unsafe static void ResetGsfState(GsfCppContext* e)
	{
		*(int*)((byte*)e + 3240) = 0;
		*(int*)((byte*)e + 3252) = 0;
		*(int*)((byte*)e + 3248) = 0;
		*(int*)((byte*)e + 3220) = 0;
		*(int*)((byte*)e + 3236) = 0;
		*(int*)((byte*)e + 3232) = 0;
		*(int*)((byte*)e + 3224) = 0;
		*(int*)((byte*)e + 3228) = 0;
		*(int*)((byte*)e + 696) = 0;
		*(int*)((byte*)e + 704) = 0;
		*(int*)((byte*)e + 744) = 0;
		*(int*)((byte*)e + 708) = 0;
		*(int*)((byte*)e + 748) = 0;
		*(int*)((byte*)e + 716) = 0;
		*(int*)((byte*)e + 764) = 0;
		*(int*)((byte*)e + 756) = 0;
		*(int*)((byte*)e + 1160) = 0;
		*(int*)((byte*)e + 700) = 0;
		*(int*)((byte*)e + 712) = 0;
		*(int*)((byte*)e + 720) = 0;
		*(int*)((byte*)e + 724) = 0;
		*(int*)((byte*)e + 728) = 0;
		*(int*)((byte*)e + 732) = 0;
		*(int*)((byte*)e + 760) = 0;
		*(int*)((byte*)e + 752) = 0;
		*(int*)((byte*)e + 768) = 0;
		*(int*)((byte*)e + 772) = 0;
		*(int*)((byte*)e + 736) = 0;
		*(int*)((byte*)e + 740) = 0;
		// Twenty entries of 24 bytes start at offset 216. The doubles at +8 and +16 of each entry
		// are the scale and offset pairs that InitializeScaleFactors writes, for example 224 and
		// 232 for entry 0.
		for (int i = 0; i < 20; i++)
		{
			*(double*)((byte*)e + 216 + i * 24 + 8) = 0.0;
			*(double*)((byte*)e + 216 + i * 24 + 16) = 0.0;
		}
		*(int*)((byte*)e + 1348) = 0;
		*(int*)((byte*)e + 1352) = 0;
		*(int*)((byte*)e + 67836) = 0;
		*(int*)((byte*)e + 67828) = 0;
		*(int*)((byte*)e + 67832) = 0;
		*(int*)((byte*)e + 67840) = 0;
	}

	internal unsafe static void NoOpGsfCleanup(GsfCppContext* e)
	{
	}

	internal unsafe static void ComputeScaleRange(GsfCppContext* e, double* values, byte* valmask, int num, int valbytes, int issigned, double* value, double* offset)
	{
		// Computes the scale and offset of the unmasked values. For a 16-bit range over values 10
		// to 20: scale = 65536 / (1.05 * 10) ≈ 6241.5, offset = -10 when unsigned or -15 when
		// signed.
		double num3 = 0.0;
		int num4 = 0;
		*(double*)value = 0.0;
		*(double*)offset = 0.0;
		// Skips leading entries whose mask byte is 1. If every entry is masked, scale and offset
		// stay 0.0.
		while (*(valmask + num4) == 1)
		{
			if (++num4 == num)
			{
				return;
			}
		}
		double num5 = *(values + num4);
		num3 = num5;
		// Mask bytes other than 0 are skipped here. The leading skip above tests only for 1, so a
		// leading entry with another nonzero mask value still seeds the minimum and maximum.
		for (int i = num4; i < num; i++)
		{
			if (*(valmask + i) != 0)
			{
				continue;
			}
			if (*(values + i) > num5)
			{
				num5 = *(values + i);
			}
			if (*(values + i) < num3)
			{
				num3 = *(values + i);
			}
		}
		// When all unmasked values are equal, the scale stays 0.0. The test below then sets scale
		// 1 and offset -min.
		if (num3 != num5)
		{
			*(double*)value = (int)pow(2.0, valbytes) / (1.05 * (num5 - num3));
			if (issigned != 0)
			{
				*(double*)offset = 0.0 - (num5 + num3) / 2.0;
			}
			else
			{
				*(double*)offset = 0.0 - num3;
			}
		}
		// Any scale under 1e-6, including the 0.0 from equal values, falls back to scale 1 with
		// offset -min.
		if (*(double*)value < 1E-06)
		{
			*(double*)offset = 0.0 - num3;
			*(double*)value = 1.0;
		}
	}

	internal unsafe static void ConvertDatagramToRecord(GsfCppContext* gsf, datagram* mbprofh)
	{
		*(int*)((byte*)gsf + 3248) = 6;
		*(int*)((byte*)gsf + 2964) = *(int*)((byte*)mbprofh + 68376);
		*(int*)((byte*)gsf + 2960) = *(int*)((byte*)mbprofh + 68380);
		*(long*)((byte*)gsf + 2944) = DateToSeconds(mbprofh, *(uint*)((byte*)mbprofh + 68360));
		// Splits milliseconds into whole seconds and nanoseconds. For example, 12345 ms adds 12
		// seconds and gives 1e6 * 345 = 345,000,000 ns.
		uint num = *(uint*)((byte*)mbprofh + 68364) / 1000;
		*(long*)((byte*)gsf + 2944) = *(long*)((byte*)gsf + 2944) + num;
		*(int*)((byte*)gsf + 2952) = (int)(1000000.0 * (*(uint*)((byte*)mbprofh + 68364) - (double)(num * 1000)));
		WriteGsfRecords(gsf);
	}

	internal unsafe static void InitializeScaleFactors(GsfCppContext* gsf)
	{
		*(int*)((byte*)gsf + 208) = 0;
		// Entries computed from data use the element count at offset 136 and the shared mask at
		// offset 756. The first three use 16 bits and the last uses 8 bits.
		ComputeScaleRange(gsf, (double*)*(int*)((byte*)gsf + 696), (byte*)*(int*)((byte*)gsf + 756), *(short*)((byte*)gsf + 136), 16, 0, (double*)((byte*)gsf + 224), (double*)((byte*)gsf + 232));
		*(int*)((byte*)gsf + 208) = *(int*)((byte*)gsf + 208) + 1;
		ComputeScaleRange(gsf, (double*)*(int*)((byte*)gsf + 704), (byte*)*(int*)((byte*)gsf + 756), *(short*)((byte*)gsf + 136), 16, 1, (double*)((byte*)gsf + 248), (double*)((byte*)gsf + 256));
		*(int*)((byte*)gsf + 208) = *(int*)((byte*)gsf + 208) + 1;
		*(double*)((byte*)gsf + 272) = 100.0;
		*(double*)((byte*)gsf + 280) = 0.0;
		*(int*)((byte*)gsf + 208) = *(int*)((byte*)gsf + 208) + 1;
		ComputeScaleRange(gsf, (double*)*(int*)((byte*)gsf + 712), (byte*)*(int*)((byte*)gsf + 756), *(short*)((byte*)gsf + 136), 16, 0, (double*)((byte*)gsf + 296), (double*)((byte*)gsf + 304));
		*(int*)((byte*)gsf + 208) = *(int*)((byte*)gsf + 208) + 1;
		*(double*)((byte*)gsf + 416) = 1.0;
		*(double*)((byte*)gsf + 424) = 0.0;
		*(int*)((byte*)gsf + 208) = *(int*)((byte*)gsf + 208) + 1;
		*(double*)((byte*)gsf + 320) = 100.0;
		*(double*)((byte*)gsf + 328) = 0.0;
		*(int*)((byte*)gsf + 208) = *(int*)((byte*)gsf + 208) + 1;
		*(double*)((byte*)gsf + 632) = 50.0;
		*(double*)((byte*)gsf + 640) = 0.0;
		*(int*)((byte*)gsf + 208) = *(int*)((byte*)gsf + 208) + 1;
		ComputeScaleRange(gsf, (double*)*(int*)((byte*)gsf + 720), (byte*)*(int*)((byte*)gsf + 756), *(short*)((byte*)gsf + 136), 8, 1, (double*)((byte*)gsf + 344), (double*)((byte*)gsf + 352));
		*(int*)((byte*)gsf + 208) = *(int*)((byte*)gsf + 208) + 1;
	}

	internal static double IntegerPower(double _X, int _Y)
	{
		// Uses the exponent's magnitude. A negative exponent gives the reciprocal at the end, for
		// example 2^-3 = 1/8.
		uint num = ((_Y >= 0) ? (uint)_Y : (uint)(-_Y));
		double num2 = 1.0;
		// Square-and-multiply: for each set bit of the exponent, multiply in the current power.
		// For 2^5 (binary 101) this multiplies in 2 and then 16, giving 32.
		while (true)
		{
			if ((num & 1) != 0)
			{
				num2 *= _X;
			}
			num >>= 1;
			if (num == 0)
			{
				break;
			}
			_X *= _X;
		}
		double result = ((_Y >= 0) ? num2 : (1.0 / num2));
		return result;
	}
}
