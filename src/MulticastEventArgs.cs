/*
 * Carries one discovery result from Multicast to MulticastHandler subscribers: the server's
 * address, port and name, and the local address that reached it. All fields are readonly and set
 * once by the constructor.
 */
namespace Evvovik.Framework.Plugin.ClientDiscovery
{
    using System;

    public class MulticastEventArgs : EventArgs
    {
        public readonly string ServerIpAddress;

        public readonly int ServerPort;

        public readonly string ServerName;

        /// <summary>
        /// Ip-Address of the client. Sent by Broadcast (optional).
        /// </summary>
        public readonly string ClientIpAddress;

        public MulticastEventArgs(string serverIpAddress, int serverPort, string serverName, string clientIpAddress)
        {
            ServerIpAddress = serverIpAddress;
            ServerPort = serverPort;
            ServerName = serverName;
            ClientIpAddress = clientIpAddress;
        }
    }
}
