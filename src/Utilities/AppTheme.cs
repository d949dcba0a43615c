/*
 * Names the two application themes, dark and light, as enum values.
 */
namespace DreamLauncher.Utilities
{
    public enum AppTheme
    {
        Dark,
        Light
    }
}
