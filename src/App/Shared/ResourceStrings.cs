namespace App.Shared;

/// <summary>
/// The app's hidden strings. Their table is not among the sources, so each id gives a placeholder of its own;
/// what needs a hidden value stops where it needs it.
/// </summary>
public static class ResourceStrings
{
    public static string LookupText(int id) => $"ResourceString{id}";
}
