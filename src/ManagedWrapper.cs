/*
 * Exposes the module's start and stop steps as int status codes: 0 on success, 1 when an exception
 * was caught and its text written to the debugger output.
 */
using System;
using System.Runtime.InteropServices;

public class ManagedWrapper
{
    public static int minitialize()
    {
        unsafe
        {
            try
            {
                Module.__crt_dll_initialize();
                return 0;
            }
            catch(Exception e)
            {
                // The ANSI copy is freed right after OutputDebugStringA has read it.
                sbyte* outData = (sbyte*)Marshal.StringToHGlobalAnsi(e.ToString());
                Module.OutputDebugStringA(outData);
                Marshal.FreeHGlobal((IntPtr)outData);
                return 1;
            }
        }		
    }
        
    public static int mterminate()
    {
        unsafe
        {
            try
            {
                Module.__crt_dll_terminate();
                return 0;
            }
            catch(Exception e)
            {
                sbyte* outData = (sbyte*)Marshal.StringToHGlobalAnsi(e.ToString());
                Module.OutputDebugStringA(outData);
                Marshal.FreeHGlobal((IntPtr)outData);
                return 1;
            }
        }		
    }
}
