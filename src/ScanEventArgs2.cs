using System;

/// <summary>
/// Carries whether the scan result was confirmed, which ApplyScanResult uses to decide the
/// simulation-mode handling.
/// </summary>
public sealed class ScanEventArgs2 : EventArgs
{
    private bool confirmed;

    public ScanEventArgs2(bool confirmed)
    {
        this.confirmed = confirmed;
    }

    public bool IsConfirmed()
    {
        return confirmed;
    }
}
