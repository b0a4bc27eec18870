/// <summary>
/// Handles a change of download progress.
/// </summary>
public delegate void DWSProgressChangedEventHandler(object sender, DWSProgressChangedEventArgs e);
