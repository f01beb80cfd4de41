using System.Linq;

namespace MelteRel.Net
{
    /// <summary>
    /// A list of valid socket message types recognized by the server / client.
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// This is a connection request from one or more parties.
        /// </summary>
        Request,

        /// <summary>
        /// This is a response from either the client or server to a connection request.
        /// </summary>
        Response,

        /// <summary>
        /// This is information regarding a message to or from the client / server.
        /// </summary>
        Info,

        /// <summary>
        /// This is a message bearing invalid information to/from the client / server.
        /// </summary>
        Error
    }
}
