/*
 * Fixed task name, folder path and group SID string that identify the host scheduled task.
 */
namespace Prirelix.Edge.Service.Hosting
{
    internal static class EdgeHostTaskIdentity
    {
        internal const string TaskName = "Prirelix.Edge.Host";
        /// <summary>
        /// The escaped C# literal is a single backslash character.
        /// </summary>
        internal const string TaskFolderPath = "\\";
        internal const string InteractiveUsersGroupSid = "S-1-5-32-545";
    }
}
