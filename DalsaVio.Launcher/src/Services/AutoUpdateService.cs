using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalsaVio.Launcher.Services;

public sealed class LauncherVersionInfo
{
    public bool Available { get; set; }
    public string Version { get; set; } = "2.0.0";
    public long SizeBytes { get; set; }
    public string DownloadUrl { get; set; } = "/api/launcher/download";
    public string Sha256 { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
}

public static class AutoUpdateService
{
    /// <summary>
    /// A missing build number becomes 0, so 1.2 compares as 1.2.0 against a three-part manifest
    /// version such as 2.0.0.
    /// </summary>
    public static readonly Version CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version is { } v
        ? new Version(v.Major, v.Minor, v.Build < 0 ? 0 : v.Build)
        : new Version(0, 0, 0);

    /// <summary>
    /// One shared client with a 15 second timeout for each request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// The Studio's own URL, injected at build time via an AssemblyMetadata
    /// ("StudioUrl") attribute rather than a C# literal. Empty (never null)
    /// if the attribute is not set.
    /// </summary>
    public static readonly string BuiltInStudioUrl = typeof(AutoUpdateService).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(static a => a.Key == "StudioUrl")?.Value?.TrimEnd('/') ?? string.Empty;

    public static string GetBaseStudioUrl()
    {
        // The environment variable overrides the built-in URL. If neither is set, the base is
        // empty and relative download paths do not form an absolute URL.
        var overrideUrl = Environment.GetEnvironmentVariable("HERO_UPDATE_BASE_URL");
        if (!string.IsNullOrWhiteSpace(overrideUrl))
            return overrideUrl.TrimEnd('/');
        return BuiltInStudioUrl;
    }

    public static async Task<(bool Available, LauncherVersionInfo? Info, string? Error)> CheckForUpdateAsync()
    {
        try
        {
            var url = $"{GetBaseStudioUrl()}/api/launcher/version";
            var response = await Http.GetStringAsync(url);
            var info = JsonSerializer.Deserialize<LauncherVersionInfo>(response, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (info is null)
                return (false, null, "Invalid update manifest.");

            // An unparsable version, one that is not newer, or Available=false all count as "no
            // update", even though info is still returned.
            if (Version.TryParse(info.Version, out var remoteVersion) && remoteVersion > CurrentVersion && info.Available)
                return (true, info, null);

            return (false, info, null);
        }
        catch (Exception ex)
        {
            // Every failure, whether network, HTTP status or malformed JSON, becomes an error
            // string; this method never throws.
            return (false, null, ex.Message);
        }
    }

    /// <summary>A manifest without a checksum, or with a non-loopback URL that is not HTTPS, is refused outright — the
    /// SHA-256 is the only tamper-evidence at this layer; Authenticode is the second, independent check.</summary>
    public static (bool Ok, string? Error) ValidateUpdateManifest(LauncherVersionInfo info, string resolvedDownloadUrl)
    {
        if (info is null)
            return (false, "Invalid update manifest.");
        if (string.IsNullOrWhiteSpace(info.Sha256))
            return (false, "Update manifest is missing required SHA-256 checksum.");
        if (!Uri.TryCreate(resolvedDownloadUrl, UriKind.Absolute, out var parsed))
            return (false, "Invalid update download URL.");
        var isHttps = parsed.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase);
        // Plain HTTP is accepted only for loopback addresses or the localhost host name.
        var isLoopback = parsed.IsLoopback || parsed.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        if (!isLoopback && !isHttps)
            return (false, "Remote update downloads must use HTTPS.");
        return (true, null);
    }

    /// <summary>Empty allow-list = fail closed (no auto-update), on purpose — auto-update stays off entirely
    /// rather than installing an unsigned/test-signed release. Set AllowUnsignedLocalUpdates only for local dev
    /// testing of this logic.</summary>
    public const string AllowUnsignedLocalUpdatesVariable = "DALSAVIO_ALLOW_UNSIGNED_LOCAL_UPDATES";

    /// <summary>
    /// This list is empty, so EvaluateInstallerTrust rejects every install unless the
    /// unsigned-local bypass applies.
    /// </summary>
    public static readonly IReadOnlyList<TrustedPublisher> TrustedUpdatePublishers = Array.Empty<TrustedPublisher>();

    public static (bool Ok, string? Error) EvaluateInstallerTrust(
        AuthenticodeResult signature,
        IReadOnlyList<TrustedPublisher> trustedPublishers,
        Uri downloadUri,
        bool allowUnsignedLocal)
    {
        // The bypass needs both the flag and a loopback download URI. The signature is not checked
        // at all on this path.
        if (allowUnsignedLocal && downloadUri.IsLoopback)
            return (true, null);

        // An empty allow-list refuses before the signature is examined, so the message does not
        // depend on how the file was signed.
        if (trustedPublishers.Count == 0)
            return (false, "Automatic updates are turned off in this build because no trusted publisher is configured. Please download the latest version from the website.");

        if (!signature.IsSignatureValid)
            return (false, $"The update was not installed because its signature could not be verified: {signature.Error}");

        if (!AuthenticodeVerifier.IsTrustedPublisher(signature, trustedPublishers))
            return (false, $"The update was not installed because it was signed by an unexpected publisher ({signature.SignerSubject}).");

        return (true, null);
    }

    public static async Task<(bool Ok, string? Error)> DownloadAndInstallUpdateAsync(LauncherVersionInfo info)
    {
        string? workDir = null;
        try
        {
            var baseUrl = GetBaseStudioUrl();
            // Any URL starting with "http" is used as-is; anything else is appended to the base
            // URL. Example: "/api/launcher/download" becomes base + "/api/launcher/download".
            var downloadUrl = info.DownloadUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? info.DownloadUrl : $"{baseUrl}{info.DownloadUrl}";

            var (urlOk, urlError) = ValidateUpdateManifest(info, downloadUrl);
            if (!urlOk)
                return (false, urlError);
            var downloadUri = new Uri(downloadUrl);

            // A unique folder per attempt, so an earlier leftover or a concurrent run cannot
            // supply the installer file.
            workDir = Path.Combine(Path.GetTempPath(), "DalsaVioUpdate_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDir);
            var installerPath = Path.Combine(workDir, "DalsaVioLauncher_Setup.exe");

            // Download
            using (var resp = await Http.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                await using var netStream = await resp.Content.ReadAsStreamAsync();
                await using var fileStream = File.Create(installerPath);
                await netStream.CopyToAsync(fileStream);
            }

            // Verify — checksum first (tamper-evidence), then Authenticode (who signed it), before anything executes.
            await using (var locked = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var hash = await SHA256.HashDataAsync(locked);
                // The comparison ignores case and trims the manifest value, so uppercase or padded
                // checksums still match.
                if (!Convert.ToHexString(hash).ToLowerInvariant().Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    return (false, "Downloaded installer SHA-256 verification failed.");

                // WinVerifyTrust is synchronous and does its own network fetches (certificate revocation/chain
                // building), which can hang for many seconds on an unreliable link —
                // never call it on the UI thread.
                var authenticode = await Task.Run(() => AuthenticodeVerifier.Verify(installerPath));
                var allowUnsignedLocal = Environment.GetEnvironmentVariable(AllowUnsignedLocalUpdatesVariable) == "1";
                var (trustOk, trustError) = EvaluateInstallerTrust(authenticode, TrustedUpdatePublishers, downloadUri, allowUnsignedLocal);
                if (!trustOk)
                    return (false, trustError);

                // Launch installer (silent, auto-close)
                Process.Start(new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = "/SILENT /CLOSEAPPLICATIONS",
                    UseShellExecute = true
                });

                // The installer is still running from workDir, so leave it in place.
                workDir = null;
                return (true, null);
            }
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
        finally
        {
            if (workDir is not null) DalsaVio.Core.BestEffort.DeleteDirectory(workDir);
        }
    }
}
