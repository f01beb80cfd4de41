namespace MelteRel.Net
{
    /// <summary>
    /// A set of valid traffic commands for a file download service.
    /// </summary>
    public enum FileDownloadCommands
    {
        /// <summary>
        /// The socket has no message about the desired action to take.
        /// </summary>
        Empty,

        /// <summary>
        /// A start downloading command.
        /// </summary>
        Start,

        /// <summary>
        /// A stop downloading command.
        /// </summary>
        Stop
    }
}
