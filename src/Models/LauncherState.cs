namespace DreamLauncher.Models
{
    /// <summary>
    /// Declaration order gives the underlying values 0 through 11.
    /// </summary>
    public enum LauncherState
    {
        Initializing,
        CheckingForUpdates,
        BlockedByClients,
        Updating,
        Verifying,
        ReadyToPlay,
        RestartRequired,
        MissingRuntime,
        Error,
        PromptRepair,
        Repairing,
        AutoRepairing
    }
}
