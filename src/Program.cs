/*
 * Bridges a USB HID controller and the Windows audio sessions of the default playback device. Main
 * keeps reopening the device and runs RunLoop, which polls input about every 15 ms and pushes a
 * status report at most every 50 ms. Input moves the selection (encoder 1), changes the selected
 * session's volume (encoder 2) and sets master volume from the pot. Output sends a header plus up
 * to MaxVisible slots of volume, peak and name. _stream, _selected and _lastOutPayload are shared
 * state, and any I/O failure closes the device and rethrows so Main reconnects.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using HidSharp;

namespace Ausiomixer.Host;

/// <summary>
/// Pairs a display name with a live session control. Volume writes are clamped to 0..1, so relative
/// changes stop at the ends, and Peak returns 0 if the meter query throws.
/// </summary>
internal sealed class SessionInfo
{
    public required string Name { get; init; }
    public required AudioSessionControl Control { get; init; }

    public float Volume
    {
        get => Control.SimpleAudioVolume.Volume;
        set => Control.SimpleAudioVolume.Volume = Math.Clamp(value, 0f, 1f);
    }

    public float Peak
    {
        get
        {
            try { return Control.AudioMeterInformation.MasterPeakValue; }
            catch { return 0f; }
        }
    }
}

internal static class Program
{
    /// <summary>
    /// Guards swapping and clearing of _stream and _lastOutPayload. Readers copy the reference
    /// under the lock and then use it outside.
    /// </summary>
    private static readonly object Gate = new();
    private static int _selected;          // выбранный ползунок в очередной полоске (0..N-1, N≤4)
    private static HidStream? _stream;
    /// <summary>
    /// Holds the last report written successfully. Null forces the next PushOutput to write even if
    /// nothing changed.
    /// </summary>
    private static byte[]? _lastOutPayload;

    public static async Task Main()
    {
        Console.WriteLine("Ausiomixer Host PoC");
        Console.WriteLine($"Looking for HID VID=0x{Protocol.Vid:X4} PID=0x{Protocol.Pid:X4} ...");

        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so the loop can exit normally and reach
        // CloseDevice.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        while (!cts.IsCancellationRequested)
        {
            try
            {
                if (_stream is null)
                {
                    _stream = OpenDevice();
                    if (_stream is null)
                    {
                        Console.WriteLine("Device not found, retry in 2s...");
                        await Task.Delay(2000, cts.Token);
                        continue;
                    }
                    Console.WriteLine("Device opened.");
                }

                // RunLoop only returns by throwing. Cancellation ends the outer loop, while any
                // other error closes the device and retries from OpenDevice.
                await RunLoop(cts.Token);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                CloseDevice();
                // This wait does not take the token, so Ctrl+C is only acted on once it ends.
                await Task.Delay(1500);
            }
        }

        CloseDevice();
        Console.WriteLine("Bye.");
    }

    private static HidStream? OpenDevice()
    {
        // Returns the first matching device that opens. An exception for one device just moves on
        // to the next.
        var list = DeviceList.Local.GetHidDevices(Protocol.Vid, Protocol.Pid);
        foreach (var dev in list)
        {
            try
            {
                if (dev.GetMaxOutputReportLength() < Protocol.OutputSize && dev.GetMaxFeatureReportLength() < Protocol.OutputSize)
                {
                    // всё равно возьмём — Write пытается sendable report.
                }
                if (!dev.TryOpen(out var s) || s is null) continue;
                // The short read timeout keeps each poll from stalling the loop. TryReadInput
                // treats TimeoutException as "no data".
                s.ReadTimeout = 50;
                s.WriteTimeout = 200;
                Console.WriteLine($"Opened: {dev.DevicePath}");
                Console.WriteLine($"  MaxIn={dev.GetMaxInputReportLength()} MaxOut={dev.GetMaxOutputReportLength()}");
                return s;
            }
            catch { /* next */ }
        }
        return null;
    }

    private static void CloseDevice()
    {
        lock (Gate)
        {
            _stream?.Dispose();
            _stream = null;
            // Clearing the snapshot makes the first report after a reconnect always be sent.
            _lastOutPayload = null;
        }
    }

    private static async Task RunLoop(CancellationToken ct)
    {
        using var enumerator = new MMDeviceEnumerator();
        // MinValue makes the first iteration push output at once.
        var lastPush = DateTime.MinValue;

        while (!ct.IsCancellationRequested)
        {
            TryReadInput(enumerator);

            if ((DateTime.UtcNow - lastPush).TotalMilliseconds >= 50)
            {
                PushOutput(enumerator);
                lastPush = DateTime.UtcNow;
            }

            await Task.Delay(15, ct);
        }
    }

    private static List<SessionInfo> CollectSessions(MMDeviceEnumerator enumerator)
    {
        var result = new List<SessionInfo>();
        MMDevice? device;
        try
        {
            device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }
        catch
        {
            return result;
        }

        // The list is rebuilt on every call, so _selected is only an index into the current
        // enumeration order and can point to a different session when sessions come or go.
        var sessions = device.AudioSessionManager.Sessions;
        for (int i = 0; i < sessions.Count; i++)
        {
            var sc = sessions[i];
            try
            {
                string name = sc.DisplayName;
                // Falls back to the process name, then "pid" plus the id if the lookup fails, and
                // "System" when the id is 0.
                if (string.IsNullOrWhiteSpace(name))
                {
                    uint pid = sc.GetProcessID;
                    if (pid != 0)
                    {
                        try { using var process = System.Diagnostics.Process.GetProcessById((int)pid); name = process.ProcessName; }
                        catch { name = "pid" + pid; }
                    }
                    else name = "System";
                }
                // Any exception while reading one session drops only that session.
                result.Add(new SessionInfo { Name = TruncateName(name), Control = sc });
            }
            catch
            {
                // пропускаем сломанную сессию
            }
        }
        return result;
    }

    private static string TruncateName(string name)
    {
        name = name.Trim();
        // Cuts to NameChars UTF-16 characters. The UTF-8 form can still be longer, which
        // PushOutput limits.
        return name.Length <= Protocol.NameChars ? name : name.Substring(0, Protocol.NameChars);
    }

    private static void TryReadInput(MMDeviceEnumerator enumerator)
    {
        HidStream? s;
        lock (Gate) s = _stream;
        if (s is null) return;

        // Reads into at least 64 bytes even though only the first InputSize are used.
        var buf = new byte[Math.Max(Protocol.InputSize, 64)];
        int n;
        try
        {
            n = s.Read(buf);
        }
        catch (TimeoutException)
        {
            return;
        }
        catch
        {
            CloseDevice();
            throw;
        }

        // Reports shorter than InputSize are ignored.
        if (n < Protocol.InputSize) return;

        // HidSharp обычно даёт report без report-id префикса? На Windows Read возвращает report без
        // ID, если устройство использует один report. Принимаем вариант, когда 0-й байт == ReportId.
        if (buf[0] != Protocol.ReportIdInput) return; // неизвестный report

        // Encoder bytes are signed deltas, so 0xFF means one step back.
        sbyte enc1 = (sbyte)buf[1];
        sbyte enc2 = (sbyte)buf[2];
        byte flags = buf[3];
        byte potPct = buf[4];

        // Список сессий (синхронно; refresh UI раз в 50 мс достаточно)
        var sessions = CollectSessions(enumerator);
        if (sessions.Count == 0)
        {
            _selected = 0;
        }
        else
        {
            // Example: with 5 sessions, selection 3 and enc1 = +4, 3 + 4 = 7 is clamped to 4.
            _selected = Math.Clamp(_selected + enc1, 0, sessions.Count - 1);
        }

        if (enc1 != 0 || enc2 != 0 || flags != 0)
        {
            Console.WriteLine($"IN e1={enc1} e2={enc2} flags=0x{flags:X2} pot={potPct} sel={_selected}");
        }

        if (enc2 != 0 && sessions.Count > 0)
        {
            if (_selected >= 0 && _selected < sessions.Count)
            {
                try
                {
                    var sc = sessions[_selected];
                    // Each step is 2%. For example, enc2 = -3 lowers the volume by 0.06, and the
                    // setter stops it at 0.
                    sc.Volume += enc2 * 0.02f;
                    Console.WriteLine($"  vol[{sc.Name}]={(int)(sc.Volume * 100)}%");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("  vol fail: " + ex.Message);
                }
            }
        }

        if ((flags & Protocol.FlagE1Sw) != 0) Console.WriteLine("  E1 SW");
        if ((flags & Protocol.FlagE2Sw) != 0) Console.WriteLine("  E2 SW");

        // Если на устройстве есть pot — слегка подкорректируем системную громкость
        try
        {
            // Runs on every accepted report, even without encoder movement. For example, potPct 40
            // gives 0.40, which is written only if the current level differs by more than 0.01.
            var endpointDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var target = potPct / 100f;
            if (Math.Abs(endpointDevice.AudioEndpointVolume.MasterVolumeLevelScalar - target) > 0.01f)
                endpointDevice.AudioEndpointVolume.MasterVolumeLevelScalar = target;
        }
        catch { /* ignore */ }
    }

    private static void PushOutput(MMDeviceEnumerator enumerator)
    {
        HidStream? s;
        lock (Gate) s = _stream;
        if (s is null) return;

        var sessions = CollectSessions(enumerator);
        // Re-clamps because sessions may have disappeared since the last input.
        if (sessions.Count > 0)
            _selected = Math.Clamp(_selected, 0, sessions.Count - 1);
        else
            _selected = 0;

        // Used when the endpoint query fails: volume 50 and peak 0.
        byte master = 50;
        byte masterPeak = 0;
        try
        {
            var endpointDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            master = (byte)Math.Clamp((int)(endpointDevice.AudioEndpointVolume.MasterVolumeLevelScalar * 100), 0, 100);
            masterPeak = (byte)Math.Clamp((int)(endpointDevice.AudioMeterInformation.MasterPeakValue * 100), 0, 100);
        }
        catch { }

        int total = sessions.Count;
        int scroll = 0;
        int shown = 0;
        if (total > Protocol.MaxVisible)
        {
            // Keeps the selection in the second-to-last visible row. Example: with 6 sessions,
            // MaxVisible 4 and selection 5, 5 - 2 = 3 is clamped to 6 - 4 = 2, which shows
            // sessions 2..5.
            scroll = Math.Clamp(_selected - (Protocol.MaxVisible - 2), 0, total - Protocol.MaxVisible);
        }
        shown = Math.Min(Protocol.MaxVisible, total);

        var p = new byte[Protocol.OutputSize];
        p[0] = Protocol.ReportIdOutput;
        // Header layout: count capped at 255, selection, master volume, scroll offset, shown count
        // and master peak.
        p[1] = (byte)Math.Min(total, 255);
        p[2] = (byte)_selected;
        p[3] = master;
        p[4] = (byte)scroll;
        p[5] = (byte)shown;
        p[6] = masterPeak;

        // Slot i starts at 7 + 14·i. With four slots the last byte used is 62, inside the 64-byte
        // report.
        int off = Protocol.HdrSize;
        for (int i = 0; i < shown; i++)
        {
            var sc = sessions[scroll + i];
            byte vol = (byte)Math.Clamp((int)(sc.Volume * 100), 0, 100);
            byte peak = (byte)Math.Clamp((int)(sc.Peak * 100), 0, 100);
            p[off + 0] = vol;
            p[off + 1] = peak;
            // At most the first 12 UTF-8 bytes are copied, ending on a whole character. The rest of
            // the slot stays zero from the fresh array.
            var nameBytes = Encoding.UTF8.GetBytes(sc.Name);
            int copy = Math.Min(Protocol.NameChars, nameBytes.Length);
            while (copy < nameBytes.Length && (nameBytes[copy] & 0xC0) == 0x80) copy--;
            Array.Copy(nameBytes, 0, p, off + 2, copy);
            off += Protocol.SlotSize;
        }

        // Не пишем одно и то же (минимум HID bandwidth)
        if (_lastOutPayload is not null && p.AsSpan().SequenceEqual(_lastOutPayload)) return;

        try
        {
            // The snapshot is stored only after a successful write. On failure it is cleared, the
            // device is closed, and the exception goes up to Main for a reconnect.
            s.Write(p);
            _lastOutPayload = (byte[])p.Clone();
        }
        catch
        {
            _lastOutPayload = null;
            CloseDevice();
            throw;
        }
    }
}
