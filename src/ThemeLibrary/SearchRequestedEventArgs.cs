namespace ThemeLibrary;

/// <summary>
/// Handles a search request so the host can route the query to its own search engine.
/// </summary>
public delegate void SearchRequestedEventHandler(object sender, SearchRequestedEventArgs e);
