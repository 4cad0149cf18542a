/*
 * Hashes a plain password into a string, and verifies a plain password against a stored hash
 * string.
 */
namespace Evvitra.Business.Interfaces.Services;

public interface IPasswordHasher
{
    string Hash(string plainPassword);
    bool Verify(string plainPassword, string hash);
}
