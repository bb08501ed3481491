/// <summary>
/// Handler signature taking a sender object and ResultEventArgs event data.
/// </summary>
public delegate void RowChangedHandler(object sender, ResultEventArgs e);
