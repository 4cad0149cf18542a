namespace Evvitra.Infrastructure.Sync;

using System.Net;

/// <summary>
/// Opciones de configuración de sincronización.
/// </summary>
public class SyncSettings
{
    /// <summary>Nombre de la sección en appsettings.json.</summary>
    public const string SectionName = "Sync";

    /// <summary>URL base de la API.</summary>
    public string ApiBaseUrl { get; set; } = string.Empty;

    /// <summary>Timeout en segundos para las llamadas HTTP.</summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>Valida el timeout y la URL base.</summary>
    public void Validate()
    {
        // Inclusive range 1–120, checked before the URL so it applies even when no URL is set.
        if (TimeoutSeconds is < 1 or > 120)
        {
            throw new InvalidOperationException("Sync:TimeoutSeconds debe estar entre 1 y 120.");
        }

        // An empty or blank URL skips the URL rules below.
        if (string.IsNullOrWhiteSpace(ApiBaseUrl))
        {
            return;
        }

        if (!Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http")
            || uri.UserInfo.Length > 0
            || uri.Query.Length > 0
            || uri.Fragment.Length > 0
            || (uri.Scheme == "http" && !IsLoopback(uri)))
        {
            throw new InvalidOperationException(
                "Sync:ApiBaseUrl debe ser HTTPS absoluto, sin credenciales, query ni "
                + "fragmento; HTTP sólo se permite en loopback.");
        }
    }

    /// <summary>
    /// Matches the name localhost in any case or a loopback IP literal; other host names are not
    /// resolved.
    /// </summary>
    private static bool IsLoopback(Uri uri) =>
        string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
        || (IPAddress.TryParse(uri.Host, out var ip) && IPAddress.IsLoopback(ip));
}
