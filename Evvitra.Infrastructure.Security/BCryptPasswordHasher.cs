/*
 * Hashes and verifies passwords with BCrypt.Net. A blank or malformed stored hash counts as a
 * failed match, not an error.
 */
using Evvitra.Business.Interfaces.Services;
using BCrypt.Net;

namespace Evvitra.Infrastructure.Security;

public class BCryptPasswordHasher : IPasswordHasher
{
    public string Hash(string plainPassword)
    {
        return BCrypt.Net.BCrypt.HashPassword(plainPassword);
    }

    public bool Verify(string plainPassword, string hash)
    {
        if (string.IsNullOrWhiteSpace(hash))
            return false;

        try
        {
            return BCrypt.Net.BCrypt.Verify(plainPassword, hash);
        }
        catch (SaltParseException)
        {
            return false;
        }
    }
}
