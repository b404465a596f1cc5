namespace SmartManagement.Application.Security;

/// <summary>Session ouverte après une authentification réussie.</summary>
public sealed class SecuritySession
{
    public string Token { get; set; } = null!;
    public AccountDto Account { get; set; } = null!;
}
