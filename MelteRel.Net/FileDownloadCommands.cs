namespace MelteRel.Net
{
    /// <summary>
    /// Commands given to a download, its parts and their protocol clients.
    /// </summary>
    public enum FileDownloadCommands
    {
        /// <summary>
        /// No command has been given yet.
        /// </summary>
        Empty,

        /// <summary>
        /// Start downloading.
        /// </summary>
        Start,

        /// <summary>
        /// Stop downloading.
        /// </summary>
        Stop
    }
}
