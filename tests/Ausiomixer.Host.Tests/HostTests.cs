using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Xunit;

namespace Ausiomixer.Host.Tests;

public class HostTests
{
    /// <summary>
    /// A slot is volume, peak and 12 name bytes. Four slots after the 7 header bytes fill 63 of the
    /// 64-byte output report.
    /// </summary>
    private const int Slot = 14;
    private const int FirstSlot = 7;

    private static byte[] SlotBytes(int volume, int peak, string name)
    {
        var slot = new byte[Slot];
        slot[0] = (byte)volume;
        slot[1] = (byte)peak;
        var bytes = Encoding.UTF8.GetBytes(name);
        // Names longer than 12 UTF-8 bytes are cut, possibly inside a character; callers here pass
        // names that fit.
        bytes.AsSpan(0, Math.Min(12, bytes.Length)).CopyTo(slot.AsSpan(2));
        return slot;
    }

    [Fact]
    public void FirstFrameListsTheSessionsWithTheirNames()
    {
        // Sessions cover a long name, an empty name with pid 1, pid 0 and a pid with no process,
        // each with its own expected naming.
        using var host = new Host("0.5;0.3\nGrößenwahnsinn;4242;0.8;0.6\n;1;0.4;0.25\n;0;1;0\n;4194304;0.2;0\n");

        // Header bytes are report id 2, session count 4, selection 0, master 50 %, scroll 0, 4
        // rows and master peak 30 %.
        var expected = new byte[] { 2, 4, 0, 50, 0, 4, 30 }
            .Concat(SlotBytes(80, 60, "Größenwahn"))
            .Concat(SlotBytes(40, 25, Process.GetProcessById(1).ProcessName))
            .Concat(SlotBytes(100, 0, "System"))
            .Concat(SlotBytes(20, 0, "pid4194304"))
            .Concat(new byte[1]);
        Assert.Equal(expected, host.NextFrame());
    }

    [Fact]
    public void KnobOnePicksTheSessionAndKnobTwoSetsItsVolume()
    {
        using var host = new Host("0.5;0\nA;11;0.5;0\nB;12;0.5;0\nC;13;0.5;0\n");

        host.Send("01 05 00 00 32 00 00 00");
        // From selection 0, +5 over three sessions stops at 2, and -5 stops at 0.
        Assert.Equal("IN e1=5 e2=0 flags=0x00 pot=50 sel=2", host.Next("IN "));
        host.Send("01 FB 00 00 32 00 00 00");
        Assert.Equal("IN e1=-5 e2=0 flags=0x00 pot=50 sel=0", host.Next("IN "));

        // Knob 2 at +3 gives 50 + 3 × 2 = 56 % for B; 0x80 as -128 floors at 0 %.
        host.Send("01 01 03 00 32 00 00 00");
        Assert.Equal("  vol[B]=56%", host.Next("vol["));
        var frame = host.NextFrame();
        Assert.Equal(1, frame[2]);
        Assert.Equal(56, frame[FirstSlot + Slot]);

        host.Send("01 00 80 00 32 00 00 00");
        Assert.Equal("  vol[B]=0%", host.Next("vol["));
        Assert.Equal(0, host.NextFrame()[FirstSlot + Slot]);
    }

    [Fact]
    public void SliderSetsTheMasterVolumeAndUnchangedFramesAreNotResent()
    {
        using var host = new Host("0.5;0\nA;11;0.5;0\n");

        // Knob 2 forces a new frame while the slider stands at 51 %, inside the 1 % dead band.
        host.Send("01 00 01 00 33 00 00 00");
        host.Next("vol[");
        Assert.Equal(50, host.NextFrame()[3]);

        // Presses with the slider still at 51 % change nothing: over these 60 ms and more of
        // polling no frame is sent until the slider reaches 75 %.
        for (int i = 0; i < 4; i++) host.Send("01 00 00 01 33 00 00 00");
        host.Send("01 00 00 00 4B 00 00 00");
        Assert.Equal(75, host.NextFrame()[3]);
    }

    [Fact]
    public void PressesAreLoggedWhileShortAndForeignReportsAreIgnored()
    {
        using var host = new Host("0.5;0\nA;11;0.5;0\nB;12;0.5;0\n");

        // A 4-byte report is too short and id 2 is foreign, so only the third report is expected
        // to log.
        host.Send("01 05 05 00");
        host.Send("02 05 05 00 4B 00 00 00");
        host.Send("01 00 01 03 32 00 00 00");

        Assert.Equal("IN e1=0 e2=1 flags=0x03 pot=50 sel=0", host.Next("IN "));
        Assert.Equal("  vol[A]=52%", host.Next("vol["));
        Assert.Equal("  E1 SW", host.Next(" SW"));
        Assert.Equal("  E2 SW", host.Next(" SW"));
    }

    [Fact]
    public void MoreThanFourSessionsScrollToKeepTheSelectionInTheThirdRow()
    {
        using var host = new Host("0.5;0\n" + string.Concat(Enumerable.Range(0, 6).Select(i => $"S{i};{i + 10};0.5;0\n")));

        // With six sessions and four rows, scroll 2 is the last offset, so selection 5 sits in the
        // fourth row.
        foreach (var (delta, selected, scroll) in new[] { ("03", 3, 1), ("02", 5, 2) })
        {
            host.Send($"01 {delta} 00 00 32 00 00 00");
            host.Next("IN ");
            var frame = host.NextFrame();
            Assert.Equal(new byte[] { 6, (byte)selected, 50, (byte)scroll, 4 }, frame[1..6]);
            var names = Enumerable.Range(0, 4).Select(row => Encoding.UTF8.GetString(frame, FirstSlot + 2 + row * Slot, 2));
            Assert.Equal(Enumerable.Range(scroll, 4).Select(i => $"S{i}"), names);
        }
    }

    [Fact]
    public void UnpluggedDeviceIsRetriedUntilCtrlC()
    {
        using var host = new Host("0.5;0\n");
        host.Next("Device opened.");

        // Closing stdin completes the report queue, so reads fail and the device list turns empty.
        host.CloseInput();
        host.Next("Error: ");
        host.Next("Device not found, retry in 2s...");

        Assert.Equal(0, host.Interrupt());
        host.Next("Bye.");
    }

    [Fact]
    public void WithoutAPlaybackDeviceFramesAreEmptyAtHalfMaster()
    {
        using var host = new Host(null);

        // 7 header bytes plus 57 zeros make the 64-byte report.
        Assert.Equal(new byte[] { 2, 0, 0, 50, 0, 0, 0 }.Concat(new byte[57]), host.NextFrame());
        host.Send("01 01 00 00 32 00 00 00");
        Assert.Equal("IN e1=1 e2=0 flags=0x00 pot=50 sel=0", host.Next("IN "));
    }
}
