using System;

/// <summary>
/// Carries whether the session's close was confirmed, which ApplySessionClosed uses to decide the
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
