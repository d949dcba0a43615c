/*
 * Holds fixed launcher settings: the game's file and process names, web and patch endpoints, an
 * update-skip flag, and a lazily computed install root folder.
 */
using System;

namespace DreamLauncher.Config
{
    public static class LauncherConfig
    {
        public const string RemoteUrl = "https://patch.game.example/";

        public const string GameName = "BriteTia";
        public const string GameExecutable = "BriteTia.exe";
        public const string GameProcessName = "BriteTia";
        public const string DreamLibFile = "DreamLib.dll";

        public const string LauncherApiUrl = "https://www.game.example/api/v1/launcher";
        public const string WebsiteUrl = "https://www.game.example";
        public const string ForumUrl = "https://forum.game.example";
        public const string DiscordUrl = "https://discord.gg/community";
        public const string DreamLibUrl = "https://www.game.example/dreamlib";

        public const string ChangelogUrl = "https://forum.game.example/threads/changelog.9/";

        public const string StatsUrl = "https://www.game.example/stats";

        public static readonly bool SkipUpdate = false;

        /// <summary>
        /// Backing cache for RootPath; once set by the first read, later reads return the stored
        /// value.
        /// </summary>
        private static string? _rootPath;
        /// <summary>
        /// Uses the folder of the running executable, and falls back to the app base directory when
        /// the process path or its directory is null.
        /// </summary>
        public static string RootPath => _rootPath ??=
            System.IO.Path.GetDirectoryName(Environment.ProcessPath)
            ?? AppContext.BaseDirectory;
    }
}
