/// <summary>
/// Handler signature taking a sender object and ScanEventArgs2 event data.
/// </summary>
public delegate void ProgressHandler(object sender, ScanEventArgs2 e);
