/*
 * Immutable record holding one warning's key, severity, timing, title key and message format with
 * its arguments.
 */
namespace EFT_FPS_PLZ;

public sealed record AppWarning(
    string Key,
    WarningSeverity Severity,
    WarningTiming Timing,
    string TitleKey,
    string MessageFormat,
    params object[] MessageArgs);
