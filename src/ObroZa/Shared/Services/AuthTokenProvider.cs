using ObroZa.Shared.Services.Contracts;

namespace ObroZa.Shared.Services;

/// <summary>The access token the sign-in left in storage.</summary>
public class AuthTokenProvider(IStorageService storageService) : IAuthTokenProvider
{
    public const string AccessTokenKey = "access_token";

    public async Task<string?> GetAccessTokenAsync() => await storageService.GetItem(AccessTokenKey);
}
