namespace ObroZa.Client.Core.Controllers.Identity;

/// <summary>The API server's account endpoints; the push service takes it without calling it.</summary>
public interface IAccountController
{
}

public class AccountController : IAccountController
{
}
