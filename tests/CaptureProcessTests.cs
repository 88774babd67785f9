using System;
using System.IO;
using Xunit;

public class CaptureProcessTests
{
    // A pcapng block: type, total length, then the rest of the block; length is what the block
    // claims and size how many bytes are really written.
    private static void Block(BinaryWriter file, uint type, uint length, int size)
    {
        file.Write(type);
        file.Write(length);
        file.Write(new byte[size - 8]);
    }

    private static string Capture(params Action<BinaryWriter>[] blocks)
    {
        var path = Path.GetTempFileName();
        using (var file = new BinaryWriter(File.Create(path)))
        {
            Block(file, 0x0A0D0D0A, 28, 28); // section header
            Block(file, 1, 20, 20); // interface description
            foreach (var block in blocks) block(file);
        }
        return path;
    }

    [Fact]
    public void HasPacketsIsTrueOnlyWhenAPacketBlockFollowsTheHeaders()
    {
        Assert.True(CaptureProcess.HasPackets(Capture(file => Block(file, 6, 32, 32))));
        Assert.False(CaptureProcess.HasPackets(Capture()));
    }

    [Fact]
    public void HasPacketsStopsAtABlockLengthThatCannotBeRightAndOnAMissingFile()
    {
        Assert.False(CaptureProcess.HasPackets(Capture(file => Block(file, 5, 8, 12), file => Block(file, 6, 32, 32))));
        Assert.False(CaptureProcess.HasPackets(Capture(file => Block(file, 6, 64, 32))));
        Assert.False(CaptureProcess.HasPackets(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pcapng")));
    }
}
