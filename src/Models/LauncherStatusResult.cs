/*
 * One launcher API reply: a player count, null when the reply gave none, and changelog entries
 * whose lines are each marked header or body.
 */
namespace DreamLauncher.Models
{
    public sealed record LauncherStatusResult(int? Online, IReadOnlyList<ChangelogEntry> Entries)
    {
        /// <summary>
        /// No count and no entries, shared as one instance.
        /// </summary>
        public static readonly LauncherStatusResult Empty = new(null, []);
    }

    public sealed class ChangelogEntry
    {
        public string Title { get; init; } = "";
        public IReadOnlyList<ChangelogLine> Lines { get; init; } = [];
    }

    public sealed class ChangelogLine
    {
        public bool IsHeader { get; init; }
        public string Text { get; init; } = "";
    }
}
