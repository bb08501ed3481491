using System;

/// <summary>
/// Sent to ScanStatusHandler when a session has connected.
/// </summary>
public sealed class ScanEventArgs : EventArgs
{
}
