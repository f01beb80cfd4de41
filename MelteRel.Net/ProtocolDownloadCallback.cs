namespace MelteRel.Net
{
    /// <summary>
    /// Downloads one part; ProtocolClient.BeginDownload runs it on a thread-pool thread.
    /// </summary>
    /// <param name="part">The file part to download.</param>
    public delegate DownloadResult ProtocolDownloadCallback(FilePart part);
}
