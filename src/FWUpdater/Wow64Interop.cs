/*
 * Wraps the kernel32 calls that turn off and restore WOW64 file-system redirection; the revert
 * call takes the value that the disable call filled in.
 */
using System;
using System.Runtime.InteropServices;

namespace FWUpdater
{
    public class Wow64Interop
    {
        const string Kernel32dll = "Kernel32.Dll";

        [DllImport(Kernel32dll, EntryPoint = "Wow64DisableWow64FsRedirection")]
        public static extern bool DisableWow64FSRedirection(ref IntPtr ptr);

        [DllImport(Kernel32dll)]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);
    }
}
