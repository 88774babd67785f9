/*
 * Launches a console program with its window hidden through CreateProcess, returns a managed
 * Process for it, and can later stop it by attaching to its console and raising Ctrl+C. A separate
 * check scans a capture file's blocks for any packet record. Start supplies the process id that
 * SendStop needs, and HasPackets shares no state with either.
 */
using System;
using System.IO;

internal static class CaptureProcess {
    private const short SW_HIDE=0;
    private const uint CTRL_C_EVENT=0;
    private const uint ENHANCED_PACKET=6;
    private const uint SIMPLE_PACKET=3;
    private const uint OBSOLETE_PACKET=2;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="CreateProcess", CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true)]
    private static extern bool CreateProcess(string application, System.Text.StringBuilder command, IntPtr processAttributes, IntPtr threadAttributes, bool inherit, int flags, IntPtr environment, string directory, ref Startup startup, out ProcessInfo process);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="CloseHandle")]
    private static extern bool CloseHandle(IntPtr handle);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="AttachConsole")]
    private static extern bool AttachConsole(int process);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="FreeConsole")]
    private static extern bool FreeConsole();
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="SetConsoleCtrlHandler")]
    private static extern bool SetConsoleCtrlHandler(IntPtr handler, bool add);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="GenerateConsoleCtrlEvent")]
    private static extern bool GenerateConsoleCtrlEvent(uint signal, uint group);

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    private struct Startup {
        internal int Size;
        internal string Reserved;
        internal string Desktop;
        internal string Title;
        internal int X;
        internal int Y;
        internal int XSize;
        internal int YSize;
        internal int XCount;
        internal int YCount;
        internal int Fill;
        internal int Flags;
        internal short ShowWindow;
        internal short ReservedSize;
        internal IntPtr ReservedPtr;
        internal IntPtr Input;
        internal IntPtr Output;
        internal IntPtr Error;
    }

    private struct ProcessInfo {
        internal IntPtr Process;
        internal IntPtr Thread;
        internal int ProcessId;
        internal int ThreadId;
    }

    internal static System.Diagnostics.Process Start(string executable, string arguments, IntPtr input=default(IntPtr), IntPtr output=default(IntPtr), IntPtr error=default(IntPtr)) {
        Startup startup=new Startup{Size=System.Runtime.InteropServices.Marshal.SizeOf(typeof(Startup)),Flags=1,ShowWindow=SW_HIDE};
        // Only a non-zero output handle turns on redirection, and the same flag controls handle
        // inheritance. Input and error are copied as given.
        bool redirect=(output!=IntPtr.Zero);
        if(redirect){startup.Flags|=0x100;startup.Input=input;startup.Output=output;startup.Error=error;}
        ProcessInfo process;
        // The path is quoted so that spaces in it survive. CreateProcess may write into this
        // buffer, which is why it is a StringBuilder.
        System.Text.StringBuilder command=new System.Text.StringBuilder("\""+executable+"\" "+arguments);
        // A stop leaves this process ignoring Ctrl+C, which the child would inherit and then not
        // stop. It is undone here, not in SendStop, where the event may still be on its way here.
        SetConsoleCtrlHandler(IntPtr.Zero,false);
        // The working directory is the executable's folder. On failure, the Win32 error code
        // becomes the exception.
        if(!CreateProcess(executable,command,IntPtr.Zero,IntPtr.Zero,redirect,16,IntPtr.Zero,System.IO.Path.GetDirectoryName(executable),ref startup,out process))
            throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
        try {
            System.Diagnostics.Process managed=System.Diagnostics.Process.GetProcessById(process.ProcessId);
            // Reading Handle makes the Process object open its own handle, so it stays usable
            // after the raw handles are closed below.
            System.GC.KeepAlive(managed.Handle);
            return managed;
        } finally {
            // Both raw handles are closed on every path, including when GetProcessById throws
            // because the child has already exited.
            CloseHandle(process.Thread);
            CloseHandle(process.Process);
        }
    }

    internal static bool SendStop(int process) {
        if(!AttachConsole(process))return false;
        try {
            // A null handler with true makes this process ignore Ctrl+C, so the event sent to
            // group 0 reaches the attached console's processes without stopping this one.
            return SetConsoleCtrlHandler(IntPtr.Zero,true)&&GenerateConsoleCtrlEvent(CTRL_C_EVENT,0);
        } finally {FreeConsole();}
    }

    /// <summary>
    /// Each block starts with a 32-bit type and a 32-bit total length. The next block begins that
    /// many bytes after the start of the current one.
    /// </summary>
    internal static bool HasPackets(string path) {
        try {
            using(BinaryReader reader=new BinaryReader(File.OpenRead(path))) {
                Stream stream=reader.BaseStream;
                while(stream.Length-stream.Position>=12) {
                    long position=stream.Position;
                    uint tag=reader.ReadUInt32(),length=reader.ReadUInt32();
                    // A length under 12 or one that runs past the end of the file stops the scan,
                    // which also ends the loop on a zero length.
                    if(length<12||length>stream.Length-position)break;
                    if(tag==ENHANCED_PACKET||tag==SIMPLE_PACKET||tag==OBSOLETE_PACKET)return true;
                    stream.Position=position+length;
                }
            }
        } catch(IOException) {
        } catch(UnauthorizedAccessException) {
        }
        // Missing, locked or denied files give false, as do files with no packet block.
        return false;
    }
}
