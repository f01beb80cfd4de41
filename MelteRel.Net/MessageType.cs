using System.Linq;

namespace MelteRel.Net
{
    /// <summary>
    /// The kinds of ConnectMessage logged while a file is probed and downloaded.
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// A header sent with a request.
        /// </summary>
        Request,

        /// <summary>
        /// A header received with a response.
        /// </summary>
        Response,

        /// <summary>
        /// Other information.
        /// </summary>
        Info,

        /// <summary>
        /// An error, such as a timed-out probe.
        /// </summary>
        Error
    }
}
