namespace SelroRo.Storage;

/// <summary>
/// Wire prefixes and format versions for SelroRo files.
/// </summary>
public static class TimeFormatConstants
{
    /// <summary>
    /// Primary file magic (ASCII "MTIM").
    /// </summary>
    public const uint PrimaryMagic = 0x4D54_494D;

    /// <summary>
    /// The log stores this value truncated to a single header byte.
    /// </summary>
    public const ushort PrimaryFormatVersion = 3;

    /// <summary>
    /// Leading byte of every log frame; a mismatch stops replay.
    /// </summary>
    public const byte WalFrameMagic = 0xA5;

    public const ushort WalFormatVersion = 3;

    public const string DefaultWalSuffix = ".wal";
}
