/*
 * An anonymous pipe whose two ends are SafeFileHandles that child processes inherit, so one end can
 * be handed to CaptureProcess.Start as a standard handle. DoNotInherit keeps an end in this process
 * only, so a child does not hold the pipe open after this process closes its copy.
 */
using System;
using Microsoft.Win32.SafeHandles;

internal sealed class PacketPipe : IDisposable {
    private const uint HANDLE_FLAG_INHERIT=1;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="CreatePipe", SetLastError=true)]
    private static extern bool CreatePipe(out SafeFileHandle reader, out SafeFileHandle writer, ref Security attributes, int size);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="SetHandleInformation", SetLastError=true)]
    private static extern bool SetHandleInformation(SafeFileHandle handle, uint mask, uint flags);

    private struct Security {
        internal int Size;
        internal IntPtr Descriptor;
        internal bool Inherit;
    }

    internal readonly SafeFileHandle Reader, Writer;

    internal PacketPipe() {
        Security security=new Security{Size=System.Runtime.InteropServices.Marshal.SizeOf(typeof(Security)),Inherit=true};
        // Size 0 asks for the system's default buffer.
        if(!CreatePipe(out Reader,out Writer,ref security,0))
            throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
    }

    internal static void DoNotInherit(SafeFileHandle handle) {
        if(!SetHandleInformation(handle,HANDLE_FLAG_INHERIT,0))
            throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
    }

    public void Dispose() {Reader.Dispose();Writer.Dispose();}
}
