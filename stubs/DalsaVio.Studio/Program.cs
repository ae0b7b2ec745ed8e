// A stand-in for the DalsaVio Studio's launcher and store endpoints: it answers the launcher's
// update check and hero store from the files in its data folder, so those jobs run against
// something real while the Studio itself is not part of this project.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using DalsaVio.Core;
using DalsaVio.Core.Packs;

var builder = WebApplication.CreateBuilder(args);
// The launcher's classes use these exact property names.
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

// The data folder comes from the StudioDataFolder setting (appsettings, --StudioDataFolder=...
// or the variable of that name); relative paths and the default "data" are under the content root.
var dataDir = Path.GetFullPath(Path.Combine(app.Environment.ContentRootPath, app.Configuration["StudioDataFolder"] ?? "data"));
var launcherDir = Directory.CreateDirectory(Path.Combine(dataDir, "launcher")).FullName;
var storeDir = Directory.CreateDirectory(Path.Combine(dataDir, "store")).FullName;

app.MapGet("/", () => Results.Text(
    $"DalsaVio Studio stand-in: launcher updates and the hero store, served from {dataDir}\n\n" +
    "GET /api/launcher/version\nGET /api/launcher/download\nGET /api/store/heroes\nGET /api/store/heroes/{id}/download\n"));

app.MapGet("/api/launcher/version", async () =>
{
    if (FindInstaller() is not { } installer)
        return Results.Json(new { Available = false });
    await using var stream = File.OpenRead(installer);
    var notes = Directory.EnumerateFiles(launcherDir, "*.txt").Order(StringComparer.Ordinal).FirstOrDefault();
    return Results.Json(new
    {
        Available = true,
        Version = VersionOf(installer)!.ToString(),
        SizeBytes = stream.Length,
        DownloadUrl = "/api/launcher/download",
        Sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream)),
        ReleaseNotes = notes is null ? "" : await File.ReadAllTextAsync(notes),
    });
});

app.MapGet("/api/launcher/download", () => FindInstaller() is { } installer
    ? Results.File(installer, "application/octet-stream", Path.GetFileName(installer))
    : Results.NotFound());

app.MapGet("/api/store/heroes", () => StorePacks().Select(path =>
{
    var id = Path.GetFileNameWithoutExtension(path);
    var manifest = ReadManifest(path);
    return new
    {
        Id = id,
        Name = string.IsNullOrWhiteSpace(manifest?.CharacterName) ? id : manifest.CharacterName,
        Description = string.IsNullOrWhiteSpace(manifest?.PublisherName) ? "" : $"By {manifest.PublisherName}",
        SizeBytes = new FileInfo(path).Length,
        DownloadUrl = $"/api/store/heroes/{Uri.EscapeDataString(id)}/download",
    };
}));

// Only a pack the listing itself shows is served: the id is matched against the folder's file
// names, never joined into a path, so separators or ".." cannot reach another file.
app.MapGet("/api/store/heroes/{id}/download", (string id) =>
    StorePacks().FirstOrDefault(path => Path.GetFileNameWithoutExtension(path) == id) is { } pack
        ? Results.File(pack, "application/octet-stream", Path.GetFileName(pack))
        : Results.NotFound());

app.Run();

IEnumerable<string> StorePacks() => Directory.EnumerateFiles(storeDir, "*.hero").Order(StringComparer.Ordinal);

// The installer is a launcher-folder file whose name carries its version, for example
// DalsaVioLauncher_Setup_2.1.0.exe; should there be several, the newest is offered.
string? FindInstaller() => Directory.EnumerateFiles(launcherDir).Where(path => VersionOf(path) is not null).MaxBy(VersionOf);

// The .txt beside the installer holds release notes, so its name's digits are no version.
static Version? VersionOf(string path) => !path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
    && Version.TryParse(Regex.Match(Path.GetFileName(path), @"\d+(\.\d+){1,3}").Value, out var version) ? version : null;

// Reads the manifest the way the launcher opens a pack; a pack that cannot be read gives null
// and is listed under its file name rather than failing the whole listing.
static StandaloneManifest? ReadManifest(string path)
{
    try
    {
        using var file = File.OpenRead(path);
        using var decrypted = AssetEncryptionService.IsEncryptedContainer(file) ? AssetEncryptionService.DecryptToMemoryStream(file) : null;
        using var zip = new ZipArchive(decrypted ?? (Stream)file, ZipArchiveMode.Read, leaveOpen: true);
        HeroPackSecurity.ValidateArchive(zip);
        return zip.GetEntry("manifest.json") is { } entry
            ? HeroPackManifest.Deserialize(HeroPackSecurity.ReadEntryBounded(entry, HeroPackSecurity.MaxManifestBytes))
            : null;
    }
    catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or JsonException)
    {
        return null;
    }
}
