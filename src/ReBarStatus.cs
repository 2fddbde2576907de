namespace EFT_FPS_PLZ;

/// <summary>Resizable BAR on the NVIDIA GPU: Supported means the card could use it but it is off.</summary>
public enum ReBarStatus { Unknown, Unsupported, Supported, Enabled }
