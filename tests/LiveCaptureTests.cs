using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Xunit;

public class LiveCaptureTests
{
    // The Wireshark stand-in, found from the test output folder tests/bin/Debug/net48.
    internal static readonly string Wireshark = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/wireshark"));

    [Fact]
    public async Task ListAdaptersNamesTheLoopbackDeviceAsNpcapDoes()
    {
        var adapters = await LiveCapture.ListAdapters(Path.Combine(Wireshark, "dumpcap.exe"));
        Assert.Contains(adapters, adapter => adapter.Id == @"\Device\NPF_Loopback" && adapter.ToString() == "Loopback");
    }

    [Fact]
    public async Task ListAdaptersReportsAFailingDumpcapWithItsErrors()
    {
        var dumpcap = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
        File.WriteAllText(dumpcap, "#!/bin/sh\necho 'no capture devices' >&2\nexit 2\n");
        System.Diagnostics.Process.Start("chmod", "+x " + dumpcap).WaitForExit();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => LiveCapture.ListAdapters(dumpcap));
        Assert.Equal("Check that Npcap is installed and permits capture. no capture devices", error.Message);
    }

    [Fact]
    public void DumpcapWritesPcapngIntoAPacketPipeAndStopsCleanly()
    {
        using (var frames = new PacketPipe())
        using (var errors = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable))
        using (var input = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable))
        using (var capture = CaptureProcess.Start(Path.Combine(Wireshark, "dumpcap.exe"), "-q -p -i \"\\Device\\NPF_Loopback\" -w -", input.ClientSafePipeHandle.DangerousGetHandle(), frames.Writer.DangerousGetHandle(), errors.ClientSafePipeHandle.DangerousGetHandle()))
        {
            frames.Writer.Dispose();
            using (var reader = new BinaryReader(new FileStream(frames.Reader, FileAccess.Read)))
            {
                Assert.Equal(0x0A0D0D0Au, reader.ReadUInt32()); // pcapng's section header block
                Assert.True(CaptureProcess.SendStop(capture.Id));
                Assert.True(capture.WaitForExit(5000));
                Assert.Equal(0, capture.ExitCode);
            }
        }
    }
}
