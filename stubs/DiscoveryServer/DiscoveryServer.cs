// Stand-in for the server's side of discovery: it joins the multicast group on a local
// address, checks each request as the plug-in builds it and answers a good one by unicast.
// Arguments: <serverName> <serverPort> [localAddress=127.0.0.1] [group=239.0.0.222] [port=2222]
namespace Evvovik.Framework.Plugin.ClientDiscovery.Stubs
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;

    public sealed class DiscoveryServer : IDisposable
    {
        private readonly UdpClient _udpClient;

        private readonly string _localAddress;

        private volatile bool _stopped;

        public string ServerName { get; set; }

        public int ServerPort { get; set; }

        public DiscoveryServer(string serverName, int serverPort, string localAddress, string multicastAddress, int multicastPort)
        {
            ServerName = serverName;
            ServerPort = serverPort;
            _localAddress = localAddress;
            _udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, multicastPort));
            _udpClient.JoinMulticastGroup(IPAddress.Parse(multicastAddress), IPAddress.Parse(localAddress));
        }

        public static void Main(string[] args)
        {
            using (var server = new DiscoveryServer(args[0], int.Parse(args[1]), args.Length > 2 ? args[2] : "127.0.0.1",
                args.Length > 3 ? args[3] : "239.0.0.222", args.Length > 4 ? int.Parse(args[4]) : 2222))
            {
                Console.WriteLine("Answering as {0} on {1}:{2} until stopped", args[0], server._localAddress, args[1]);
                server.Run();
            }
        }

        /// <summary>
        /// Answers the requests until the server is disposed.
        /// </summary>
        public void Run()
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                string request;
                try
                {
                    request = Encoding.UTF8.GetString(_udpClient.Receive(ref from));
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    return;
                }

                // Closing the socket can wake the receive with an empty datagram.
                if (_stopped)
                    return;

                var parts = request.Split(';');
                if (parts.Length != 4 || parts[0] != "EVVOVIK_DISOVERY" || Checksum(request.Substring(0, request.LastIndexOf(';') + 1)) != parts[3])
                {
                    Console.WriteLine("Ignored bad request from {0}: {1}", from, request);
                    continue;
                }

                var answer = string.Format("{0};{1};{2};{3};", "EVVOVIK_ACK", _localAddress, ServerPort, ServerName);
                var answerBytes = Encoding.UTF8.GetBytes(answer + Checksum(answer));
                _udpClient.Send(answerBytes, answerBytes.Length, new IPEndPoint(IPAddress.Parse(parts[1]), int.Parse(parts[2])));
                Console.WriteLine("Answered {0}:{1} as {2}", parts[1], parts[2], ServerName);
            }
        }

        /// <summary>
        /// The checksum that both sides append: two hex digits over the ASCII bytes.
        /// </summary>
        public static string Checksum(string data)
        {
            return (Encoding.ASCII.GetBytes(data).Aggregate(7, (current, b) => (current * 0x1F) + b) & 0xff).ToString("X2");
        }

        public void Dispose()
        {
            _stopped = true;
            _udpClient.Close();
        }
    }
}
