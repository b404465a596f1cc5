namespace SmartManagement.Application.Ports;

/// <summary>Port Application vers un adaptateur de hachage, jamais un mot de passe en clair.</summary>
public interface IPasswordHasher
{
    string Hash(string password);
    bool Verify(string hash, string password);
}
