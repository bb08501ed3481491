/// <summary>
/// Handler signature taking a sender object and ScanEventArgs event data.
/// </summary>
public delegate void ScanStatusHandler(object sender, ScanEventArgs e);
