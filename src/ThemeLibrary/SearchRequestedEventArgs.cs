namespace ThemeLibrary;

/// <summary>
/// Handles a search request so the host can route the query to its own search engine.
/// </summary>
public delegate void SearchRequestedEventHandler(object sender, SearchRequestedEventArgs e);

/// <summary>
/// Arguments of a search request. It has no members: a handler learns only that a search was
/// requested.
/// </summary>
public class SearchRequestedEventArgs : System.EventArgs
{
}
