using System;
using System.Net.Sockets;

namespace mibelia
{
    /// <summary>
    /// Responsible for handling connections
    /// </summary>
    public abstract class TcpConnectionHandler : ICloneable
    {
        /// <summary>
        /// called when a client connects
        /// </summary>
        /// <param name="conn">the new client</param>
        public abstract void OnAcceptConnection(TCPConnectionState conn);

        /// <summary>
        /// called when a client sends data
        /// </summary>
        /// <param name="conn">the client</param>
        /// <param name="processFunc">the method will be used to pass the incoming commands for their processing</param>
        /// <param name="getAnswerFunc">the method will be used to get the responses for the incoming commands</param>
        /// <param name="extlogger"></param>
        public abstract void OnReceiveData(TCPConnectionState conn, processCommandDelegate processFunc, getAnswersDelegate getAnswerFunc, mibelia.LogBase.Logger extlogger);

        /// <summary>
        /// Recommended to override; automatically called if a Client connection is closed
        /// </summary>
        /// <param name="conn"></param>
        public abstract void OnDropConnection(TCPConnectionState conn);

        /// <summary>
        /// As we are cloning connection handlers, we need this method to implement Clone
        /// </summary>
        /// <returns></returns>
        public virtual object Clone()
        {
            // Every concrete handler must override Clone. The base always throws, so a handler
            // without an override fails at its first clone.
            throw new Exception("Derived clases must override Clone method.");
        }
    }
}
