/*
 * Holds the application name shown in window titles, dialogs and log lines.
 */
namespace ALNOTIX
{
    internal static class AppInfo
    {
        internal const string Name = "ALNOTIX";
    }
}
