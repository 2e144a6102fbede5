/*
 * Stores string values either persistently through MAUI Preferences or only in an in-memory
 * dictionary that lasts as long as this instance.
 */
using ObroZa.Shared.Services.Contracts;

namespace ObroZa.Client.Maui.Services;

public class MauiStorageService : IStorageService
{
    private readonly Dictionary<string, string> SessionDictionary = new Dictionary<string, string>();

    public async ValueTask<string?> GetItem(string key)
    {
        // A persistent value wins, and the session value is only the fallback; the result is null
        // when neither exists.
        SessionDictionary.TryGetValue(key, out var sessionDefault);
        return Preferences.Get(key, sessionDefault);
    }

    /// <summary>
    /// Session-only keys report false, because only Preferences is checked.
    /// </summary>
    public async ValueTask<bool> IsPersistent(string key)
    {
        return Preferences.ContainsKey(key);
    }

    public async ValueTask RemoveItem(string key)
    {
        Preferences.Remove(key);
        SessionDictionary.Remove(key);
    }

    public async ValueTask SetItem(string key, string value, bool persistent = true)
    {
        // A persistent write leaves any session entry for the key in place, but GetItem will
        // return the persistent value.
        if (persistent)
        {
            Preferences.Set(key, value);
        }
        else if (!SessionDictionary.TryAdd(key, value))
        {
            SessionDictionary[key] = value;
        }
    }
}
