/*
 * Holds the flags and exit lists for Module1's load and exit paths. Functions registered through
 * _atexit_m_appdomain go onto a growable unmanaged list, and the exit callbacks run a list
 * backwards through RunExitList. InitializeModule sets up that list and registers the exit
 * callback, and only then marks the module initialized. The other helpers set or report one flag,
 * or return true.
 */
using CrtImplementationDetails;
using System;
using System.Runtime.InteropServices;

// The module-support types and the state that Module1's load and exit paths use.
// Nothing in the program's start calls this machinery.
namespace CrtImplementationDetails
{
	internal struct Progress
	{
		internal enum State
		{
			NotStarted,
			Started,
			Finished
		}
	}

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct LanguageSupport { }

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct NativeHandleBlock { }

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct GcHandleSlot { }

	internal class ThisModule { }

	internal enum __enative_startup_state
	{
		__uninitialized,
		__initializing,
		__initialized
	}
}

internal partial class Module1
{
	internal static uint __native_dllmain_reason = uint.MaxValue;

	internal static uint __native_vcclrit_reason = uint.MaxValue;

	internal static __enative_startup_state __native_startup_state;

	internal static bool PerProcessInitialized;

	internal static bool NativeInitialized;

	internal static bool ExitCallbackRan;

	internal static bool CrtStartedByModule;

	internal static int LoadCount;

	internal static unsafe delegate*<void>* __onexitbegin_m;

	internal static unsafe delegate*<void>* __onexitend_m;

	internal static uint __exit_list_size_m;

	internal static bool AtExitTableReady;

	internal static bool HasPerProcess()
	{
		return true;
	}

	internal static bool HasNative()
	{
		return true;
	}

	internal static bool IsAtExitTableReady()
	{
		return AtExitTableReady;
	}

	internal static void PrepareAtExitTable()
	{
		AtExitTableReady = true;
	}

	internal static void InitializeProcessExitList()
	{
		_initatexit_m();
	}

	/// <summary>
	/// The pointer argument is not read.
	/// </summary>
	internal unsafe static void InitializeModule(LanguageSupport* e)
	{
		_initatexit_app_domain();
		RegisterAtExitCallback();
		PerProcessInitialized = true;
		NativeInitialized = true;
		__native_startup_state = __enative_startup_state.__initialized;
	}

	internal unsafe static void RunProcessExit()
	{
		OnProcessExit(null);
	}

	internal static void ExitCallback()
	{
		ExitCallbackRan = true;
	}

	/// <summary>
	/// Allocates a normal GCHandle, which keeps value from being collected, and stores the handle
	/// as an int in the slot's 4 bytes.
	/// </summary>
	internal unsafe static void StoreValue(GcHandleSlot* e, object value)
	{
		*(int*)e = (int)(IntPtr)GCHandle.Alloc(value);
	}

	internal unsafe static void _atexit_m_appdomain(delegate*<void> function)
	{
		// count is the number of entries, found by pointer subtraction. In a 64-bit process, with
		// a size of 32 (128 bytes), sixteen 8-byte entries fit. A seventeenth needs 136 bytes, so
		// the size doubles to 64 and the block grows to 256 bytes. The end pointer is rebuilt from
		// count because ReAllocHGlobal may move the block.
		uint count = (uint)(__onexitend_app_domain - __onexitbegin_app_domain);
		// The list's size counts 4-byte slots, as _initatexit_app_domain sets it.
		if ((count + 1) * sizeof(delegate*<void>) > __exit_list_size_app_domain * 4)
		{
			__exit_list_size_app_domain *= 2;
			IntPtr list = Marshal.ReAllocHGlobal((IntPtr)__onexitbegin_app_domain, (IntPtr)(__exit_list_size_app_domain * 4));
			__onexitbegin_app_domain = (delegate*<void>*)list.ToPointer();
			__onexitend_app_domain = __onexitbegin_app_domain + count;
		}
		*__onexitend_app_domain++ = function;
	}

	internal unsafe static void _app_exit_callback()
	{
		RunExitList(__onexitbegin_app_domain, ref __onexitend_app_domain);
	}

	internal unsafe static void _exit_callback()
	{
		RunExitList(__onexitbegin_m, ref __onexitend_m);
	}

	// Runs the functions of an exit list, the last registered first, and empties it.
	internal unsafe static void RunExitList(delegate*<void>* begin, ref delegate*<void>* end)
	{
		while (end > begin)
		{
			// Stepping back before each call leaves the caller's end field equal to begin, so a
			// later run finds the list empty.
			end--;
			(*end)();
		}
	}
}
