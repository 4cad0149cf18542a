/*
 * Registers offline authorization services for the two hosts. The desktop client only verifies. It
 * reads keys from OfflineAuthorization:PublicKeys, requires each to be a Base64
 * SubjectPublicKeyInfo ECDSA P-256 key, and passes a map of key id to PEM to the verifier. The API
 * signs, and its signer is built on first resolution from a key id and a Base64 PKCS#8 private key
 * in configuration. Both hosts register the codec and password proof protector, and configuration
 * errors are raised as InvalidOperationException.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Evvitra.Modules.IdentityAccess.Application;
using System.Security.Cryptography;

namespace Evvitra.Modules.IdentityAccess.Infrastructure;

public static class OfflineAuthorizationInfrastructureRegistration
{
    public static IServiceCollection AddWpfOfflineAuthorizationInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Each child's configuration name becomes its key id, and a null value becomes empty so
        // that the loop below rejects it.
        var rawKeys = configuration.GetSection("OfflineAuthorization:PublicKeys").GetChildren()
            .ToDictionary(item => item.Key, item => item.Value ?? string.Empty, StringComparer.Ordinal);
        if (rawKeys.Count == 0)
            throw new InvalidOperationException("El cliente requiere al menos una clave pública de autorización offline.");

        var publicKeysPem = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in rawKeys)
        {
            if (string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value))
                throw new InvalidOperationException("La configuración de claves públicas offline no es válida.");
            try
            {
                var der = Convert.FromBase64String(pair.Value);
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(der, out var consumed);
                // The import can stop before the end of the buffer, so anything less than the full
                // length is rejected as trailing data.
                if (consumed != der.Length)
                    throw new CryptographicException("La clave pública contiene datos adicionales.");
                EcdsaOfflineAuthorizationSigner.EnsureP256(ecdsa);
                publicKeysPem.Add(pair.Key, ecdsa.ExportSubjectPublicKeyInfoPem());
            }
            catch (Exception exception) when (exception is FormatException or CryptographicException or ArgumentException)
            {
                // Format, cryptographic and argument errors are wrapped with the offending key id,
                // so the message names the bad entry.
                throw new InvalidOperationException("La clave pública offline '" + pair.Key + "' no es ECDSA P-256 válida.", exception);
            }
        }
        services.AddSingleton<OfflineAuthorizationCodec>();
        // The interface resolves to the same singleton as the concrete codec, so both
        // registrations share one instance.
        services.AddSingleton<IOfflineAuthorizationCodec>(provider => provider.GetRequiredService<OfflineAuthorizationCodec>());
        services.AddSingleton<IOfflinePasswordProofProtector, OfflinePasswordProofProtector>();
        services.AddSingleton<IOfflineAuthorizationVerifier>(provider =>
            new EcdsaOfflineAuthorizationVerifier(publicKeysPem, provider.GetRequiredService<IOfflineAuthorizationCodec>()));
        return services;
    }

    public static IServiceCollection AddApiOfflineAuthorizationInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.AddSingleton<OfflineAuthorizationCodec>();
        services.AddSingleton<IOfflineAuthorizationCodec>(provider => provider.GetRequiredService<OfflineAuthorizationCodec>());
        services.AddSingleton<IOfflinePasswordProofProtector, OfflinePasswordProofProtector>();
        services.AddSingleton<IOfflineAuthorizationLifetime, OfflineAuthorizationLifetime>();
        // The settings are read and checked when the signer is first resolved, not when this
        // method runs, so a missing key fails at first use.
        services.AddSingleton<IOfflineAuthorizationSigner>(provider =>
        {
            var keyId = configuration["OfflineAuthorization:SigningKeyId"];
            var privateKey = configuration["OfflineAuthorization:SigningPrivateKeyPkcs8Base64"];
            if (string.IsNullOrWhiteSpace(keyId) || string.IsNullOrWhiteSpace(privateKey))
                throw new InvalidOperationException("La firma offline requiere KeyId y una llave privada PKCS#8 externos.");
            byte[] data;
            try { data = Convert.FromBase64String(privateKey); }
            catch (FormatException error) { throw new InvalidOperationException("La llave privada offline no es Base64 válido.", error); }
            try
            {
                return new EcdsaOfflineAuthorizationSigner(
                    keyId,
                    data,
                    provider.GetRequiredService<IOfflineAuthorizationCodec>());
            }
            finally { CryptographicOperations.ZeroMemory(data); }
        });
        return services;
    }
}
