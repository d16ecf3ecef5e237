// Stand-in for NAudio.CoreAudioApi (Windows' WASAPI), compiled off Windows (UseStubs): the default
// playback device and its sessions are read once from the file that AUSIOMIXER_SESSIONS names; its
// first line is "master volume;master peak", each further line "display name;process id;volume;peak".
// Volumes set by the program are kept for the life of the process. Without the variable there is no
// playback device.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Render }

public enum Role { Multimedia }

public sealed class MMDeviceEnumerator : IDisposable
{
    private static readonly Lazy<MMDevice?> DefaultRender = new(() =>
        Environment.GetEnvironmentVariable("AUSIOMIXER_SESSIONS") is { } path ? MMDevice.Load(path) : null);

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
        DefaultRender.Value ?? throw new InvalidOperationException("No playback device.");

    public void Dispose() { }
}

public sealed class MMDevice
{
    public AudioSessionManager AudioSessionManager { get; } = new();
    public AudioEndpointVolume AudioEndpointVolume { get; } = new();
    public AudioMeterInformation AudioMeterInformation { get; } = new();

    internal static MMDevice Load(string path)
    {
        var lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).Select(l => l.Split(';')).ToList();
        var device = new MMDevice();
        device.AudioEndpointVolume.MasterVolumeLevelScalar = Number(lines[0][0]);
        device.AudioMeterInformation.MasterPeakValue = Number(lines[0][1]);
        foreach (var f in lines.Skip(1))
        {
            var session = new AudioSessionControl { DisplayName = f[0], GetProcessID = uint.Parse(f[1]) };
            session.SimpleAudioVolume.Volume = Number(f[2]);
            session.AudioMeterInformation.MasterPeakValue = Number(f[3]);
            device.AudioSessionManager.Sessions.Add(session);
        }
        return device;
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
}

public sealed class AudioSessionManager
{
    public SessionCollection Sessions { get; } = new();
}

public sealed class SessionCollection
{
    private readonly List<AudioSessionControl> _sessions = new();

    public int Count => _sessions.Count;
    public AudioSessionControl this[int index] => _sessions[index];

    internal void Add(AudioSessionControl session) => _sessions.Add(session);
}

public sealed class AudioSessionControl
{
    public string DisplayName { get; internal init; } = "";
    public uint GetProcessID { get; internal init; }
    public SimpleAudioVolume SimpleAudioVolume { get; } = new();
    public AudioMeterInformation AudioMeterInformation { get; } = new();
}

public sealed class SimpleAudioVolume
{
    public float Volume { get; set; }
}

public sealed class AudioEndpointVolume
{
    public float MasterVolumeLevelScalar { get; set; }
}

public sealed class AudioMeterInformation
{
    public float MasterPeakValue { get; internal set; }
}
