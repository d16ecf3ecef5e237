using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace Ausiomixer.Host.Tests;

/// <summary>
/// The built program started as its users start it, with the stand-ins: reports are written to its
/// standard input and its output lines are read in order, each wait with a generous deadline.
/// </summary>
internal sealed class Host : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = new();
    private readonly string _sessions = Path.GetTempFileName();
    private int _next;

    /// <param name="sessions">The sessions file's text, or null for no AUSIOMIXER_SESSIONS.</param>
    public Host(string? sessions)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Ausiomixer.Host.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment.Remove("AUSIOMIXER_SESSIONS");
        if (sessions is not null)
        {
            File.WriteAllText(_sessions, sessions);
            start.Environment["AUSIOMIXER_SESSIONS"] = _sessions;
        }
        _process = new Process { StartInfo = start };
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (_lines)
            {
                _lines.Add(e.Data);
                Monitor.PulseAll(_lines);
            }
        };
        _process.Start();
        _process.BeginOutputReadLine();
        _process.StandardInput.AutoFlush = true;
    }

    public void Send(string report) => _process.StandardInput.WriteLine(report);

    public void CloseInput() => _process.StandardInput.Close();

    /// <summary>Returns the next line that contains the text, and reads on after it.</summary>
    public string Next(string text)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        lock (_lines)
        {
            for (; ; _next++)
            {
                while (_next >= _lines.Count)
                {
                    var left = (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
                    if (!Monitor.Wait(_lines, left))
                        throw new TimeoutException($"No line with \"{text}\" in:\n" + string.Join("\n", _lines));
                }
                if (_lines[_next].Contains(text)) return _lines[_next++];
            }
        }
    }

    public byte[] NextFrame() => Convert.FromHexString(Next("device: ")["device: ".Length..].Replace(" ", ""));

    /// <summary>Sends SIGINT, as Ctrl+C does, and returns the exit code.</summary>
    public int Interrupt()
    {
        kill(_process.Id, 2);
        Assert.True(_process.WaitForExit(30_000));
        return _process.ExitCode;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
        File.Delete(_sessions);
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);
}
