/*
 * Discovers servers by UDP multicast from one background worker, keeping all state in static
 * members. The worker opens a receiving socket on PortToReceive and arms an asynchronous receive.
 * It then sends a checksummed request from each candidate local IPv4 address to the multicast
 * group and polls two shared flags that ReceiveCallback sets. A reply that passes
 * CheckDataFromServer records the server's address, port and name in the static properties, and
 * the worker then raises MulticastHandler once with them. Stop clears IsRunning and joins the
 * worker thread.
 */
namespace Evvovik.Framework.Plugin.ClientDiscovery
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using NLog;

    public sealed class Multicast
    {
        private static readonly Multicast InstanceMulticast = new Multicast();

        private static Thread _workerThread;

        /// <summary>
        /// Set by ReceiveCallback on any incoming datagram, valid or not, and reset before each
        /// send.
        /// </summary>
        private static bool _responseBroadcast;

        /// <summary>
        /// Set only when a reply passes CheckDataFromServer. WaitForAnswer polls it, and
        /// SendMultiCast reports success only when both flags are set.
        /// </summary>
        private static bool _messageReceived;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Port für den Multicast.
        /// </summary>
        internal static int MulticastPort
        {
            get;
            set;
        }

        /// <summary>
        /// Die Multicast-Adresse.
        /// </summary>
        internal static string MulticastAddress
        {
            get;
            set;
        }

        /// <summary>
        /// Der Port, auf den geantwortet wird..
        /// </summary>
        internal static int PortToReceive
        {
            get;
            set;
        }

        /// <summary>
        /// Port für den Server.
        /// </summary>
        internal static int ServerPort
        {
            get;
            private set;
        }

        /// <summary>
        /// Name of the server.
        /// </summary>
        internal static string ServerName
        {
            get;
            private set;
        }

        static Multicast()
        {
            // Fills in a default for each setting that still holds its empty or zero value, and
            // creates the list that collects every distinct server address found.
            if (MulticastPort <= 0)
                MulticastPort = 2222;

            if (string.IsNullOrEmpty(MulticastAddress))
                MulticastAddress = "239.0.0.222";

            if (PortToReceive <= 0)
                PortToReceive = 11011;

            if (ServerIpAddresses == null)
                ServerIpAddresses = new List<string>();

            ServerIpAddress = string.Empty;
            ClientIpAddress = string.Empty;
        }

        /// <summary>
        /// Die Instanz für die Singleton-Klasse Multicast.
        /// </summary>
        /// <returns>Multicast</returns>
        public static Multicast Instance()
        {
            return InstanceMulticast;
        }

        /// <summary>
        /// Eine Behandlungsmethode, um Nachrichten vom Multicast zu bekommen.
        /// </summary>
        public static event EventHandler<MulticastEventArgs> MulticastHandler;

        /// <summary>
        /// Gibt zurück, ob der Client warten soll auf eine Antwort vom Server.
        /// </summary>
        internal static bool IsRunning { get; private set; }

        /// <summary>
        /// Eine Liste mit den ServerIPAdressen vom Multicast.
        /// </summary>
        internal static List<string> ServerIpAddresses { get; private set; }

        /// <summary>
        /// Die IP-Adresse des Clients (muss nicht gesetzt wird).
        /// </summary>
        internal static string ClientIpAddress { get; set; }

        /// <summary>
        /// Die IP-Adresse des Servers.
        /// </summary>
        internal static string ServerIpAddress { get; private set; }

        /// <summary>
        /// Stops the Multicast.
        /// </summary>
        internal void Stop()
        {
            Logger.Trace("Stop");
            // Clearing IsRunning before the join lets the worker's loop end; the join blocks until
            // it does, and clearing _workerThread allows Start to create a new thread.
            IsRunning = false;
            if (_workerThread != null)
                _workerThread.Join();
            _workerThread = null;
        }

        /// <summary>
        /// Starts the Multicast.
        /// </summary>
        internal void Start()
        {
            Logger.Trace("Start");
            // A thread is created only when none exists, so after the worker ends by itself Start
            // does nothing until Stop has cleared _workerThread.
            if (IsRunning) return;

            if (_workerThread == null)
            {
                IsRunning = true;
                _workerThread = new Thread(WaitingForServer)
                {
                    IsBackground = true
                };
                _workerThread.Start();
            }
        }

        /// <summary>
        /// Client waits for Server-Answer
        /// </summary>
        private void WaitingForServer()
        {
            Logger.Trace("WaitingForServer");
            try
            {
                var clientEndPoint = new IPEndPoint(IPAddress.Any, PortToReceive);
                using (var udpClient = new UdpClient(clientEndPoint))
                {
                    var state = new UdpState { UdpClient = udpClient, IpEndPoint = clientEndPoint };
                    // The receive is armed before any request is sent, so a reply arriving during
                    // SendMultiCast's wait is handled by ReceiveCallback.
                    udpClient.BeginReceive(ReceiveCallback, state);

                    IPAddress ipaddr = null;
                    if (string.IsNullOrEmpty(ClientIpAddress))
                    {
                        // Makes up to three rounds over all local IPv4 addresses; the first
                        // address whose request gets a valid reply is kept and ends both loops.
                        for (int j = 0; j < 3; j++)
                        {
                            foreach (var ipAddress in GetIpAddresses())
                            {
                                if (SendMultiCast(ipAddress))
                                {
                                    ipaddr = ipAddress;
                                    break;
                                }
                            }

                            if (ipaddr != null)
                                break;
                        }
                    }
                    else
                    {
                        // With a configured client address only that address is tried, up to three
                        // times; Parse throws on a malformed value, which the outer catch logs.
                        var ipAddress = IPAddress.Parse(ClientIpAddress);
                        for (int j = 0; j < 3; j++)
                        {
                            if (SendMultiCast(ipAddress))
                            {
                                ipaddr = ipAddress;
                            }
                            if (ipaddr != null)
                                break;
                        }
                    }

                    if (ipaddr != null)
                    {
                        ClientIpAddress = ipaddr.ToString();
                        Logger.Info("Client connected with Server: {0}", ipaddr);
                        // The server values were written by CheckDataFromServer on the callback
                        // thread; the event is raised on this worker thread.
                        OnMulticastHandler(new MulticastEventArgs(ServerIpAddress, ServerPort, ServerName, ClientIpAddress));
                    }
                    else
                    {
                        Logger.Debug("Client not connected to Server");
                    }

                    // The loop body runs once: after a 500 ms pause it clears IsRunning and the
                    // thread finishes. Leaving the using block then closes the receiving socket.
                    IsRunning = true;

                    while (IsRunning)
                    {
                        Thread.Sleep(500);
                        IsRunning = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one rethrown by SendMultiCast, ends discovery and leaves
                // IsRunning false.
                IsRunning = false;
                Logger.Fatal(ex);
            }
        }

        private static IEnumerable<IPAddress> GetIpAddresses()
        {
            // Only IPv4 addresses from this host's DNS entry are candidates, and one fixed address
            // is excluded.
            return Dns.GetHostEntry(Dns.GetHostName()).AddressList
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && a.ToString() != "192.168.232.1").ToList();
        }

        private static bool SendMultiCast(IPAddress ipAddress)
        {
            Logger.Trace("SendMultiCast");
            _responseBroadcast = false;
            _messageReceived = false;
            try
            {
                // Port 0 lets the system pick the sending port. Binding to ipAddress and joining
                // the group on that interface makes the request leave through that address.
                var localEndPoint = new IPEndPoint(ipAddress, 0);

                using (var udpClient = new UdpClient(localEndPoint))
                {
                    var multicastaddress = IPAddress.Parse(MulticastAddress);
                    Logger.Debug("Join address: {0} - {1}", ipAddress, multicastaddress);
                    Logger.Debug("Client port for send: {0}", PortToReceive);
                    udpClient.JoinMulticastGroup(multicastaddress, ipAddress);

                    // Lets build our String!
                    var requestData = string.Format("{0};{1};{2};", "EVVOVIK_DISOVERY", ipAddress, PortToReceive);

                    // Nun muss noch die Checksumme hinten angehängt werden.
                    var checksum = CalculateChecksum(requestData);
                    // The request becomes tag;address;port;checksum. The checksum covers
                    // everything up to and including the last semicolon, and the port field
                    // carries the port this host listens on.
                    requestData += checksum;

                    var sendBytes = System.Text.Encoding.UTF8.GetBytes(requestData);
                    var ep = new IPEndPoint(multicastaddress, MulticastPort);

                    // The loop bound allows a single send followed by one wait of about 250 ms.
                    for (var i = 0; !_responseBroadcast && i < 1; i++)
                    {
                        udpClient.Send(sendBytes, sendBytes.Length, ep);
                        Logger.Debug("Sent to server: " + ipAddress);
                        WaitForAnswer(250);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex);
                // Socket errors are logged and rethrown, so they abort the caller's attempt loops
                // instead of moving on to the next address.
                throw;
            }

            // A rejected datagram sets only _responseBroadcast, so it does not count as success.
            return _responseBroadcast && _messageReceived;
        }

        /// <summary>
        /// Wait for an answer from the server.
        /// </summary>
        private static void WaitForAnswer(int maxTimeForWait)
        {
            var i = 0;
            // Polls every 10 ms for up to maxTimeForWait / 10 + 1 rounds. With 250 that is 26
            // sleeps, about 260 ms, and it ends early once a valid reply has been flagged.
            for (i = 0; (_messageReceived == false && i <= (maxTimeForWait / 10)); i++)
            {
                Thread.Sleep(10);
            }

            Logger.Debug("Done waiting {0} ms", i * 10);
        }

        /// <summary>
        /// Carries the receiving socket and endpoint through BeginReceive to ReceiveCallback.
        /// </summary>
        private class UdpState
        {
            public UdpClient UdpClient;
            public IPEndPoint IpEndPoint;
        }

        /// <summary>
        /// Waits for a Callback from the Server.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            Logger.Trace("ReceiveCallback");
            // Set before any check, so any datagram counts as a response even when its content is
            // rejected.
            _responseBroadcast = true;
            try
            {
                UdpClient client = ((UdpState)ar.AsyncState).UdpClient;
                // A missing socket ends the receive chain here without arming another receive.
                if (client.Client == null) return;
                IPEndPoint point = ((UdpState)ar.AsyncState).IpEndPoint;

                byte[] receiveBytes = client.EndReceive(ar, ref point);
                string receiveString = System.Text.Encoding.UTF8.GetString(receiveBytes);

                bool result = CheckDataFromServer(receiveString);

                if (!result)
                {
                    Logger.Fatal("NO CORRECT DATA FROM SERVER!");
                }
                else
                {
                    _messageReceived = true;
                }

                // Re-arming after each datagram keeps listening for further replies. An exception,
                // such as one from a closed socket or a rethrown port parse error, skips this step
                // and is only logged.
                client.BeginReceive(ReceiveCallback, ar.AsyncState);
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex);
            }
        }

        /// <summary>
        /// Verarbeitet die Informationen des Servers.
        /// </summary>
        /// <param name="serverData">Gelesene Servernachricht.</param>
        private static bool CheckDataFromServer(string serverData)
        {
            Logger.Trace("CheckDataFromServer");
            // Die Rückgabe-Information muss getrennt werden.
            var parts = serverData.Split(';');
            // A valid reply has five fields, EVVOVIK_ACK;address;port;name;checksum, with no
            // trailing semicolon.
            if (parts.Length != 5)
            {
                Logger.Error("CheckDataFromServer -> Length != 5");
                return false;
            }

            if (!parts[0].Equals("EVVOVIK_ACK"))
            {
                Logger.Error("No valid answer from Evvovik Server");
                return false;
            }

            // Die Checksumme wird über die ersten vier Teile neu berechnet.
            var requestData = string.Format("{0};{1};{2};{3};", parts[0], parts[1], parts[2], parts[3]);
            // The check compares the exact two-digit uppercase hex text that CalculateChecksum
            // produces.
            var checksumForTest = CalculateChecksum(requestData);
            if (checksumForTest != parts[4])
            {
                Logger.Error("Incorrect Hashcode received from Server.");
                return false;
            }

            int serverPort;
            try
            {
                // A non-numeric port throws. The rethrow reaches ReceiveCallback's catch, so that
                // reply is not flagged and no further receive is armed.
                serverPort = Convert.ToInt32(parts[2]);
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex);
                throw;
            }

            // The latest valid reply overwrites the single-server properties, while
            // ServerIpAddresses keeps each distinct address once.
            ServerIpAddress = parts[1];
            if (!ServerIpAddresses.Contains(ServerIpAddress))
            {
                ServerIpAddresses.Add(ServerIpAddress);
            }
            ServerPort = serverPort;
            ServerName = parts[3];

            return true; // All good!
        }

        /// <summary>
        /// Sendet die Nachricht von OnMulticastHandler im Threadsicheren Zustand.
        /// </summary>
        /// <param name="e">Typ: MulticastEventArgs.</param>
        private void OnMulticastHandler(MulticastEventArgs e)
        {
            // Copying the delegate first means a handler that unsubscribes between the null check
            // and the call cannot cause a null call. The sender is null because the event is
            // static.
            var handler = MulticastHandler;
            if (handler != null)
                handler(null, e);
        }

        /// <summary>
        /// Erstellt eine einfache Checksumme für einen String.
        /// </summary>
        /// <param name="dataToCalculate">Zeichenkette, für die die Checksumme berechnet werden soll.</param>
        /// <returns>Die Checksumme als zweistellige Hexadezimalzahl.</returns>
        private static string CalculateChecksum(string dataToCalculate)
        {
            var byteToCalculate = System.Text.Encoding.ASCII.GetBytes(dataToCalculate);
            // Seeds with 7, multiplies the running value by 31 and adds each ASCII byte, then
            // keeps the low eight bits. For "A": 7 * 31 + 65 = 282, and 282 & 0xff = 26, giving
            // "1A".
            int checksum = byteToCalculate.Aggregate(7, (current, chData) => (current * 0x1F) + chData);
            checksum &= 0xff;
            return checksum.ToString("X2");
        }
    }
}
