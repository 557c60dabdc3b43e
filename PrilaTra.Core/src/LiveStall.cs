namespace PrilaTra.Core;

/// <summary>
/// The stage a live stream stopped at; the names are the symptoms the recovery log accepts.
/// </summary>
public enum LiveStall { None, StartupTimeout, InputStopped, DecodeStopped, OutputStopped }
