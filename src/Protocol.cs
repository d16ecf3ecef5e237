namespace Ausiomixer.Host;

internal static class Protocol
{
    public const int Vid = 0x2E8A;
    public const int Pid = 0xA541;

    public const byte ReportIdInput = 1;
    public const byte ReportIdOutput = 2;

    /// <summary>
    /// Input report: ID, signed encoder 1 delta, signed encoder 2 delta, flags, and slider percent.
    /// </summary>
    public const int InputSize = 8;
    public const int OutputSize = 64;

    // flags bits
    public const byte FlagE1Sw = 0x01;
    public const byte FlagE2Sw = 0x02;

    // Output slot layout: vol(u8) peak(u8) name(12B UTF-8)
    public const int NameChars = 12;
    /// <summary>
    /// Header 7 plus 4 slots of 14 gives 63 bytes, which fits the 64-byte output report.
    /// </summary>
    public const int SlotSize = 2 + NameChars; // 14
    public const int MaxVisible = 4;
    /// <summary>
    /// The header bytes are total, selected, master, scroll, shown and master peak.
    /// </summary>
    public const int HdrSize = 7; // report_id at [0]; header starts [1..6]
}
