/*
 * Fetches launcher status from an HTTP JSON endpoint and turns it into an optional online count
 * plus a list of changelog entries. FetchAsync requests the URL with count and html format, checks
 * the ok and data fields, and passes each changelog post to AppendEntries. AppendEntries makes one
 * entry per day spoiler block, or a single entry when there are none, and ParseBody reduces HTML
 * to header and item lines. A non-success status, a failed check or any exception returns
 * LauncherStatusResult.Empty.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using DreamLauncher.Models;

namespace DreamLauncher.Services;

public sealed class LauncherApiService(string apiUrl)
{
    /// <summary>
    /// A shared client with an 8 second timeout; a timeout throws, and the catch turns it into
    /// Empty.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    /// <summary>
    /// Matches either an underlined header or a list item, lazily and across newlines, so each
    /// match fills either group h or group i.
    /// </summary>
    private static readonly Regex LineRegex = new(
        @"<u>(?<h>.*?)</u>|<li>(?<i>.*?)</li>",
        RegexOptions.Compiled | RegexOptions.Singleline);

    private static readonly Regex TagRegex = new(@"<[^>]+>", RegexOptions.Compiled);

    /// <summary>
    /// Captures the summary of each changelog-spoiler details block as day and the text after it,
    /// up to the next closing details tag, as content.
    /// </summary>
    private static readonly Regex DaySpoilerRegex = new(
        @"<details[^>]*changelog-spoiler[^>]*>\s*<summary[^>]*>(?<day>.*?)</summary>(?<content>.*?)</details>",
        RegexOptions.Compiled | RegexOptions.Singleline);

    public async Task<LauncherStatusResult> FetchAsync(int count, CancellationToken ct)
    {
        try
        {
            var url = $"{apiUrl}?count={count}&format=html";

            using var response = await Http.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
                return LauncherStatusResult.Empty;

            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);

            var root = document.RootElement;
            // ok must be the JSON literal true; a missing, false or string value gives Empty.
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                return LauncherStatusResult.Empty;

            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                return LauncherStatusResult.Empty;

            // A missing or non-number online becomes null, but a number that does not fit an int
            // makes GetInt32 throw, so the whole result becomes Empty.
            int? online = data.TryGetProperty("online", out var onlineEl) &&
                          onlineEl.ValueKind == JsonValueKind.Number
                ? onlineEl.GetInt32()
                : null;

            var entries = new List<ChangelogEntry>();

            if (data.TryGetProperty("changelog", out var changelog) &&
                changelog.ValueKind == JsonValueKind.Array)
            {
                foreach (var post in changelog.EnumerateArray())
                {
                    string? title = post.TryGetProperty("title", out var t) ? t.GetString() : null;
                    string? body = post.TryGetProperty("body", out var b) ? b.GetString() : null;

                    // A post is skipped only when both sides are blank; a missing side is passed
                    // on as an empty string.
                    if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(body))
                        continue;

                    AppendEntries(entries, title ?? "", body ?? "");
                }
            }

            return new LauncherStatusResult(online, entries);
        }
        catch
        {
            return LauncherStatusResult.Empty;
        }
    }

    private static void AppendEntries(List<ChangelogEntry> entries, string title, string body)
    {
        var spoilers = DaySpoilerRegex.Matches(body);
        // Without day blocks the body becomes one entry under the post title; with them the post
        // title is not used.
        if (spoilers.Count == 0)
        {
            entries.Add(new ChangelogEntry { Title = title, Lines = ParseBody(body) });
            return;
        }

        foreach (Match m in spoilers)
        {
            var raw = m.Groups["day"].Value;
            var clean = WebUtility.HtmlDecode(TagRegex.Replace(raw, "")).Trim();
            var lines = ParseBody(m.Groups["content"].Value);

            // A day block is dropped only when it has neither a title nor lines.
            if (clean.Length == 0 && lines.Count == 0)
                continue;

            entries.Add(new ChangelogEntry { Title = clean, Lines = lines });
        }
    }

    private static IReadOnlyList<ChangelogLine> ParseBody(string body)
    {
        var lines = new List<ChangelogLine>();

        foreach (Match match in LineRegex.Matches(body))
        {
            var header = match.Groups["h"];
            var itemText = header.Success ? header.Value : match.Groups["i"].Value;
            // Tags are stripped before decoding, so "<b>Fix</b> &lt;crash&gt;" becomes "Fix
            // <crash>"; decoding first would turn the escaped text into a tag that is then
            // removed.
            var clean = WebUtility.HtmlDecode(TagRegex.Replace(itemText, "")).Trim();

            if (clean.Length == 0)
                continue;

            lines.Add(new ChangelogLine
            {
                IsHeader = header.Success,
                Text = clean
            });
        }

        // When no u or li tag yields text, each non-blank newline-separated line becomes a plain
        // item.
        if (lines.Count > 0)
            return lines;

        foreach (var raw in body.Split('\n'))
        {
            var clean = WebUtility.HtmlDecode(TagRegex.Replace(raw, "")).Trim();
            if (clean.Length == 0)
                continue;

            lines.Add(new ChangelogLine { IsHeader = false, Text = clean });
        }

        return lines;
    }
}
