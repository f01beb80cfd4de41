namespace MelteRel.Net
{
    /// <summary>
    /// Supplies a function to execute during downloading in order to track event results.
    /// </summary>
    /// <param name="part"> The file part that was received.</param>
    public delegate DownloadResult ProtocolDownloadCallback(FilePart part);
}
