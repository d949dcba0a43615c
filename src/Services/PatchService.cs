using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace DreamLauncher.Services;

/// <summary>
/// Brings the files under the root folder in line with the patch server's manifest.txt, one line
/// per file in sha256sum's format: the hash in hex, two spaces, the path relative to the root.
/// </summary>
public sealed class PatchService(string remoteUrl, string root)
{
    private static readonly HttpClient Http = new();

    private Dictionary<string, string> _manifest = new();

    // Returns the paths of the files that are missing or differ.
    public async Task<List<string>> FetchManifestAsync()
    {
        var text = await Http.GetStringAsync(remoteUrl + "manifest.txt");
        _manifest = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split("  ", 2))
            .ToDictionary(parts => parts[1], parts => parts[0].ToLowerInvariant());
        return await FindOutdatedAsync(_manifest.Keys);
    }

    // Hashes on the thread pool, so the caller's thread stays free.
    public Task<List<string>> FindOutdatedAsync(IEnumerable<string> paths) =>
        Task.Run(() => paths.Where(path => Hash(FullPath(path)) != _manifest[path]).ToList());

    // The file replaced is moved aside to path.old: Windows renames a running executable but won't overwrite it.
    public async Task DownloadAsync(string path)
    {
        var full = FullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        using (var response = await Http.GetAsync(remoteUrl + path, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            await using var part = File.Create(full + ".part");
            await response.Content.CopyToAsync(part);
        }

        if (File.Exists(full))
            File.Move(full, full + ".old", true);
        File.Move(full + ".part", full);
    }

    private string FullPath(string path) => Path.Combine(root, path);

    private static string? Hash(string file)
    {
        if (!File.Exists(file))
            return null;
        using var stream = File.OpenRead(file);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
