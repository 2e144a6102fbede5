namespace ObroZa.Shared.Services.Contracts;

/// <summary>Key-value storage: persistent values survive a restart, session values do not.</summary>
public interface IStorageService
{
    ValueTask<string?> GetItem(string name);
    ValueTask<bool> IsPersistent(string key);
    ValueTask RemoveItem(string key);
    ValueTask SetItem(string key, string value, bool persistent = true);
}

public interface IAuthTokenProvider
{
    Task<string?> GetAccessTokenAsync();
}
