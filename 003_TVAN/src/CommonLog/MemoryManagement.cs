/*
 * Forces a full garbage collection and waits for finalizers. On Windows NT it then asks the OS to
 * trim the process working set; passing -1 for both sizes removes as many pages as possible.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices; //Bat buoc phai khai bao

namespace CommonLog
{
    public class MemoryManagement
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        static extern int SetProcessWorkingSetSize(IntPtr process, int minimumWorkingSetSize, int maximumWorkingSetSize);

        public static void FlushMemory()
        {
            GC.Collect(); GC.WaitForPendingFinalizers();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
            }
        }
    }
}
