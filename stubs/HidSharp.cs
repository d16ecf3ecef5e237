// Stand-in for the HidSharp package and the mixer together, compiled off Windows (UseStubs): there is
// one device with the mixer's ids, played from the terminal. Each line of standard input is one input
// report in hex, report id first; each report the program writes is printed as a "device:" line. The
// end of standard input unplugs the device.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace HidSharp;

public sealed class DeviceList
{
    public static DeviceList Local { get; } = new();

    public IEnumerable<HidDevice> GetHidDevices(int? vendorID = null, int? productID = null)
    {
        if (vendorID == 0x2E8A && productID == 0xA541 && !HidDevice.Reports.IsAddingCompleted)
            yield return HidDevice.Mixer;
    }
}

public sealed class HidDevice
{
    internal static readonly HidDevice Mixer = new();
    internal static readonly BlockingCollection<byte[]> Reports = new();

    static HidDevice()
    {
        new Thread(ReadReports) { IsBackground = true }.Start();
    }

    public string DevicePath => "stdin";

    public int GetMaxInputReportLength() => 8;
    public int GetMaxOutputReportLength() => 64;
    public int GetMaxFeatureReportLength() => 0;

    public bool TryOpen(out HidStream stream)
    {
        stream = new HidStream();
        return true;
    }

    private static void ReadReports()
    {
        string? line;
        while ((line = Console.ReadLine()) is not null)
        {
            try { Reports.Add(Convert.FromHexString(line.Replace(" ", ""))); }
            catch (FormatException) { Console.WriteLine($"device: skipped, not a hex report: {line}"); }
        }
        Reports.CompleteAdding();
    }
}

public sealed class HidStream : IDisposable
{
    public int ReadTimeout { get; set; } = Timeout.Infinite;
    public int WriteTimeout { get; set; } = Timeout.Infinite;

    public int Read(byte[] buffer)
    {
        if (!HidDevice.Reports.TryTake(out var report, ReadTimeout))
        {
            if (HidDevice.Reports.IsCompleted) throw new IOException("Device unplugged.");
            throw new TimeoutException();
        }
        int n = Math.Min(report.Length, buffer.Length);
        Array.Copy(report, buffer, n);
        return n;
    }

    public void Write(byte[] buffer)
    {
        if (HidDevice.Reports.IsAddingCompleted) throw new IOException("Device unplugged.");
        Console.WriteLine("device: " + BitConverter.ToString(buffer).Replace('-', ' '));
    }

    public void Dispose() { }
}
