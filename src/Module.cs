/*
 * Collects P/Invoke declarations for Win32 kernel, security and pipe functions, plus a few managed
 * helpers used by the connectivity classes. Imports marked SetLastError=true let callers read the
 * failure code with Marshal.GetLastWin32Error, as WaitForIo does; those without it, such as
 * CloseHandle, leave no code to read. The string helper allocates unmanaged ANSI memory that the
 * caller must free. The GCHandle helpers store a handle to a ManualResetEvent as an int inside a
 * native struct so the managed event can be reached from it, and each Alloc must be matched by a
 * Free.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

internal unsafe class Module
{
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", SetLastError=true)]
    public static extern uint GetLastError();


    /// <summary>
    /// Returns null on failure; Ieee488Library.Dispose releases a handle of this type with
    /// FreeLibrary.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", SetLastError=true)]
    public static extern HINSTANCE__* LoadLibraryA(sbyte* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", SetLastError=true, ExactSpelling=true)]
    public static extern int FreeLibrary(HINSTANCE__* p0);

    /// <summary>
    /// The msvcrt imports use cdecl and record no last error.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    public static extern void __CxxUnregisterExceptionObject(void* p0, int p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    public static extern int __CxxRegisterExceptionObject(void* p0, void* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    public static extern int __CxxQueryExceptionSize();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    public static extern int __CxxDetectRethrow(void* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    public static extern int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    /// <summary>
    /// No SetLastError here, so a failed close leaves no code for Marshal.GetLastWin32Error.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", ExactSpelling=true)]
    public static extern int CloseHandle(void* p0);

    /// <summary>
    /// Returns nonzero once an instance of the named pipe is free to open; ClientConnection passes
    /// 0, which waits for the timeout the server gave CreateNamedPipeA (5000 ms), and opens nothing
    /// if no instance appears.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", CharSet = CharSet.Ansi, SetLastError=true)]
    public static extern int WaitNamedPipeA(sbyte* p0, uint p1);

    /// <summary>
    /// With a nonzero last argument it blocks until the operation ends, which WaitForIo relies on
    /// so the OVERLAPPED on the caller's stack is not released while the kernel still uses it.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", SetLastError=true)]
    public static extern int GetOverlappedResult(void* p0, _OVERLAPPED* p1, uint* p2, int p3);

    /// <summary>
    /// Returns the index of the signalled handle; with p2 = 0 any one handle ends the wait, so
    /// WaitForIo reads 0 as the quit event firing before the I/O finished.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", SetLastError=true)]
    public static extern uint WaitForMultipleObjects(uint p0, void** p1, int p2, uint p3);

    /// <summary>
    /// On an overlapped handle it usually returns 0 with ERROR_IO_PENDING, and ReadMessage then
    /// takes the byte count from GetOverlappedResult instead.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", CharSet = CharSet.Ansi, SetLastError=true)]
    public static extern int ReadFile(void* p0, void* p1, uint p2, uint* p3, _OVERLAPPED* p4);

    /// <summary>
    /// ClientConnection uses it to switch its end to message read mode, so a read that stops short
    /// of a message ends with ERROR_MORE_DATA.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", SetLastError=true)]
    public static extern int SetNamedPipeHandleState(void* p0, uint* p1, uint* p2, uint* p3);

    /// <summary>
    /// Returns INVALID_HANDLE_VALUE, -1 as a pointer, on failure, not null.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", CharSet = CharSet.Ansi, SetLastError=true)]
    public static extern void* CreateFileA(sbyte* p0, uint p1, uint p2, _SECURITY_ATTRIBUTES* p3, uint p4, uint p5, void* p6);

    /// <summary>
    /// Frees the ACL that SetEntriesInAclA allocates.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", SetLastError=true)]
    public static extern void* LocalFree(void* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", CharSet = CharSet.Ansi, SetLastError=true)]
    public static extern uint FormatMessageA(uint p0, void* p1, uint p2, uint p3, sbyte* p4, uint p5, sbyte** p6);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ADVAPI32", ExactSpelling=true)]
    public static extern int CloseServiceHandle(SC_HANDLE__* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ADVAPI32", SetLastError=true)]
    public static extern int SetServiceObjectSecurity(SC_HANDLE__* p0, uint p1, void* p2);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ADVAPI32", SetLastError=true)]
    public static extern int SetSecurityDescriptorDacl(void* p0, int p1, _ACL* p2, int p3);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ADVAPI32", SetLastError=true)]
    public static extern int InitializeSecurityDescriptor(void* p0, uint p1);

    /// <summary>
    /// Returns the error code itself instead of setting the last error; SecurityAttributesCreator
    /// throws Win32Exception on any nonzero result.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("ADVAPI32", CharSet = CharSet.Ansi, SetLastError=true)]
    public static extern uint SetEntriesInAclA(uint p0, _EXPLICIT_ACCESS_A* p1, _ACL* p2, _ACL** p3);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ADVAPI32", SetLastError=true)]
    public static extern int GetSecurityDescriptorDacl(void* p0, int* p1, _ACL** p2, int* p3);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", SetLastError=true)]
    public static extern int HeapFree(void* p0, uint p1, void* p2);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ADVAPI32", SetLastError=true)]
    public static extern int QueryServiceObjectSecurity(SC_HANDLE__* p0, uint p1, void* p2, uint p3, uint* p4);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", SetLastError=true)]
    public static extern void* GetProcessHeap();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", SetLastError=true)]
    public static extern void* HeapAlloc(void* p0, uint p1, uint p2);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ADVAPI32", CharSet = CharSet.Ansi, SetLastError=true)]
    public static extern SC_HANDLE__* OpenServiceA(SC_HANDLE__* p0, sbyte* p1, uint p2);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ADVAPI32", CharSet = CharSet.Ansi, SetLastError=true)]
    public static extern SC_HANDLE__* OpenSCManagerA(sbyte* p0, sbyte* p1, uint p2);

    /// <summary>
    /// Fills the entry in place and returns nothing, so it reports no error.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("ADVAPI32", CharSet = CharSet.Ansi)]
    public static extern void BuildExplicitAccessWithNameA(_EXPLICIT_ACCESS_A* p0, sbyte* p1, uint p2, int p3, uint p4);


    /// <summary>
    /// The caller owns the returned memory and frees it with Marshal.FreeHGlobal, as
    /// ClientConnection, ServerCommunication and SecurityAttributesCreator do after the Win32 call
    /// that reads it.
    /// </summary>
    public static void MarshalString(string s, sbyte** pOutString)
    {
        *pOutString = (sbyte*)Marshal.StringToHGlobalAnsi(s);
    }

    /// <summary>
    /// Returns 1 for every reason, so the checks in __crt_dll_initialize and __crt_dll_terminate do
    /// not throw.
    /// </summary>
    public static int DllMain(HINSTANCE__* hModule, uint dwReason, void* lpvReserved)
    {
        return 1;
    }

    /// <summary>
    /// There is no native C runtime to start in this assembly: DllMain stands for it.
    /// </summary>
    public static void __crt_dll_initialize()
    {
        if (DllMain(null, 1 /* DLL_PROCESS_ATTACH */, null) == 0)
            throw new Exception("DllMain failed on DLL_PROCESS_ATTACH");
    }

    public static void __crt_dll_terminate()
    {
        if (DllMain(null, 0 /* DLL_PROCESS_DETACH */, null) == 0)
            throw new Exception("DllMain failed on DLL_PROCESS_DETACH");
    }

    [SuppressUnmanagedCodeSecurity]
    [DllImport("msvcrt.dll", CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    public static extern int _DllMainCRTStartup(void* p0, uint p1, void* p2);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32")]
    public static extern void Sleep(uint p0);


    /// <summary>
    /// GCHandle.Alloc makes a normal handle that keeps the event reachable, and its IntPtr is
    /// stored as an int in the struct; GetEventFromHandle turns it back into the event.
    /// </summary>
    internal static RAII.EventHandle* AllocEventHandle(RAII.EventHandle* s, ref System.Threading.ManualResetEvent @object)
    {
        System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.Alloc(@object);
        s->handle = ((System.IntPtr)handle).ToInt32();
        return s;
    }


    internal static System.Threading.ManualResetEvent GetEventFromHandle(RAII.EventHandle* s)
    {
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(s->handle);
        return (System.Threading.ManualResetEvent)handle.Target;
    }


    /// <summary>
    /// Closes the event passed in; the struct pointer is not read.
    /// </summary>
    internal static void CloseEvent(RAII.EventCloser* s, System.Threading.ManualResetEvent @object)
    {
        @object.Close();
    }

    /// <summary>
    /// Returns the previous value at p0 while storing p1 in one atomic step.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", SetLastError=true)]
    public static extern int InterlockedExchange(int* p0, int p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", SetLastError=true)]
    public static extern uint GetCurrentThreadId();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", CharSet = CharSet.Ansi)]
    public static extern void OutputDebugStringA(sbyte* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ADVAPI32", SetLastError=true)]
    public static extern void* FreeSid(void* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", SetLastError=true)]
    public static extern void* LocalAlloc(uint p0, uint p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ADVAPI32", SetLastError=true)]
    public static extern int GetTokenInformation(void* p0, int p1, void* p2, uint p3, uint* p4);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32")]
    public static extern void* GetCurrentProcess();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ADVAPI32", SetLastError=true)]
    public static extern int OpenProcessToken(void* p0, uint p1, void** p2);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ADVAPI32", CharSet = CharSet.Ansi, SetLastError=true)]
    public static extern int ConvertStringSidToSidA(sbyte* p0, void** p1);

    /// <summary>
    /// Like SetEntriesInAclA, it returns the error code directly, with 0 meaning success.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("ADVAPI32", CharSet = CharSet.Ansi, SetLastError=true)]
    public static extern uint SetSecurityInfo(void* p0, int p1, uint p2, void* p3, void* p4, _ACL* p5, _ACL* p6);

    /// <summary>
    /// Returns INVALID_HANDLE_VALUE on failure, which ListenForClients treats as the end of
    /// listening.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", CharSet = CharSet.Ansi, SetLastError=true)]
    public static extern void* CreateNamedPipeA(sbyte* p0, uint p1, uint p2, uint p3, uint p4, uint p5, uint p6, _SECURITY_ATTRIBUTES* p7);

    /// <summary>
    /// With an OVERLAPPED it returns 0 and sets ERROR_IO_PENDING while waiting, or
    /// ERROR_PIPE_CONNECTED when a client came between create and connect.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", SetLastError=true)]
    public static extern int ConnectNamedPipe(void* p0, _OVERLAPPED* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", CharSet = CharSet.Ansi, SetLastError=true)]
    public static extern int lstrlenA(sbyte* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", CharSet = CharSet.Ansi, SetLastError=true)]
    public static extern int WriteFile(void* p0, void* p1, uint p2, uint* p3, _OVERLAPPED* p4);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", SetLastError=true)]
    public static extern int DisconnectNamedPipe(void* p0);

    /// <summary>
    /// Cancels only I/O issued by the calling thread on that handle; WaitForIo runs on the thread
    /// that started the read or connect, so the pending operation is the one cancelled.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", SetLastError=true)]
    public static extern int CancelIo(void* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32", SetLastError=true)]
    public static extern int FlushFileBuffers(void* p0);

    /// <summary>
    /// Must come before FreeWaitEventHandle, which zeroes the stored handle.
    /// </summary>
    internal static System.Threading.ManualResetEvent GetWaitEvent(WaitEventHandle* s)
    {
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(s->handle);
        return (System.Threading.ManualResetEvent)handle.Target;
    }

    /// <summary>
    /// Releases the GCHandle so the event can be collected; each AllocWaitEventHandle needs exactly
    /// one call here.
    /// </summary>
    internal static void FreeWaitEventHandle(WaitEventHandle* s)
    {
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new IntPtr(s->handle);
        handle.Free();
        s->handle = 0;
    }

    /// <summary>
    /// Stores the handle the same way as AllocEventHandle, but is meant to be released with
    /// FreeWaitEventHandle.
    /// </summary>
    internal static WaitEventHandle* AllocWaitEventHandle(WaitEventHandle* s, System.Threading.ManualResetEvent t)
    {
        System.Runtime.InteropServices.GCHandle h = System.Runtime.InteropServices.GCHandle.Alloc(t);
        s->handle = ((System.IntPtr)h).ToInt32();
        return s;
    }
}
