using Xunit;

// Multicast is a static singleton bound to the fixed UDP port 11011.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evvovik.Framework.Plugin.ClientDiscovery.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using Evvovik.Framework.Plugin.ClientDiscovery.Stubs;

    public class DiscoveryTests : IDisposable
    {
        /// <summary>
        /// The event handler fills it from another thread, so it is a concurrent queue; xUnit makes
        /// a new class instance per test, so each test starts with it empty.
        /// </summary>
        private readonly ConcurrentQueue<MulticastEventArgs> _raised = new ConcurrentQueue<MulticastEventArgs>();

        public DiscoveryTests()
        {
            // The test host holds one pool thread and each test blocks another; the plug-in's receive callback needs a third.
            ThreadPool.SetMinThreads(Environment.ProcessorCount + 2, Environment.ProcessorCount + 2);
            // The event is static: without the matching unsubscribe in Dispose, a finished test's
            // queue would keep collecting the next tests' events.
            Multicast.MulticastHandler += OnMulticastHandler;
        }

        public void Dispose()
        {
            Multicast.MulticastHandler -= OnMulticastHandler;
        }

        private void OnMulticastHandler(object sender, MulticastEventArgs e)
        {
            _raised.Enqueue(e);

            // A subscriber that takes its time: the plug-in's own handler runs after it.
            Thread.Sleep(100);
        }

        private static ClientDiscoveryPlugin NewPlugin(string multicastAddress = "239.0.0.222", int multicastPort = 2222)
        {
            return new ClientDiscoveryPlugin { ClientIpAddress = "127.0.0.1", MulticastAddress = multicastAddress, MulticastPort = multicastPort };
        }

        private static DiscoveryServer Serve(string serverName, int serverPort, string multicastAddress = "239.0.0.222", int multicastPort = 2222)
        {
            var server = new DiscoveryServer(serverName, serverPort, "127.0.0.1", multicastAddress, multicastPort);
            // Run blocks until the server is disposed, so it gets its own background thread, and
            // the caller's using block ends it.
            new Thread(server.Run) { IsBackground = true }.Start();
            return server;
        }

        /// <summary>
        /// Plays the server: starts the plug-in, takes its request on the default group and sends it these answers.
        /// </summary>
        private static void AnswerRequest(ClientDiscoveryPlugin plugin, params string[] answers)
        {
            using (var group = new UdpClient(new IPEndPoint(IPAddress.Any, 2222)))
            {
                // The group is joined and the timeout set before Start, so the plug-in's first
                // request is not missed, and Receive throws after three seconds rather than
                // hanging if no request comes.
                group.JoinMulticastGroup(IPAddress.Parse("239.0.0.222"), IPAddress.Loopback);
                group.Client.ReceiveTimeout = 3000;
                plugin.Start();
                var from = new IPEndPoint(IPAddress.Any, 0);
                var request = Encoding.UTF8.GetString(group.Receive(ref from)).Split(';');
                foreach (var answer in answers)
                {
                    var answerBytes = Encoding.UTF8.GetBytes(answer);
                    group.Send(answerBytes, answerBytes.Length, new IPEndPoint(IPAddress.Parse(request[1]), int.Parse(request[2])));
                }
            }
        }

        [Fact]
        public void NoServerAnswering_ReturnsNoServers()
        {
            var plugin = NewPlugin();
            plugin.Start();
            // With nothing answering, the list is null rather than empty, and no event is raised.
            Assert.Null(plugin.ServerIpAddresses());
            plugin.Stop();
            Assert.False(plugin.FoundServer);
            Assert.Empty(_raised);

            // The receive port is held by another socket: discovery fails, the host process goes on.
            using (new UdpClient(new IPEndPoint(IPAddress.Any, 11011)))
            {
                plugin.Start();
                Assert.Null(plugin.ServerIpAddresses());
                plugin.Stop();
            }
        }

        [Fact]
        public void BadAnswers_AreRefused()
        {
            var good = "EVVOVIK_ACK;127.0.0.1;8080;Bad;";
            // Each answer breaks one rule: a wrong leading tag, a checksum that cannot match (00,
            // or 01 when the right one is 00), or a fifth field after the checksum.
            var answers = new[]
            {
                "EVVOVIK_NAK;127.0.0.1;8080;Bad;" + DiscoveryServer.Checksum("EVVOVIK_NAK;127.0.0.1;8080;Bad;"),
                good + (DiscoveryServer.Checksum(good) == "00" ? "01" : "00"),
                good + DiscoveryServer.Checksum(good) + ";extra",
            };
            foreach (var answer in answers)
            {
                var plugin = NewPlugin();
                AnswerRequest(plugin, answer);
                plugin.Stop();

                Assert.False(plugin.FoundServer, answer);
                Assert.Empty(_raised);
            }
        }

        [Fact]
        public void Discovery_FindsTheServer()
        {
            var plugin = NewPlugin();
            using (Serve("Stand-in", 8080))
            {
                plugin.Start();
                Assert.Equal(new[] { "127.0.0.1" }, plugin.ServerIpAddresses());
                Assert.True(plugin.FoundServer);
                plugin.Stop();
            }

            // The plug-in's properties and the event's arguments must agree on the server address,
            // port, name and client address.
            var expected = new object[] { "127.0.0.1", 8080, "Stand-in", "127.0.0.1" };
            Assert.Equal(expected, new object[] { plugin.ServerIpAddress, plugin.Port, plugin.ApplicationName, plugin.ClientIpAddress });
            var e = Assert.Single(_raised);
            Assert.Equal(expected, new object[] { e.ServerIpAddress, e.ServerPort, e.ServerName, e.ClientIpAddress });

            // Two servers answer the same request: both are listed.
            var one = "EVVOVIK_ACK;127.0.0.1;8080;One;";
            var two = "EVVOVIK_ACK;127.0.0.2;8082;Two;";
            // AnswerRequest starts the already used plug-in again; the wait ends when both answers
            // are listed or after three seconds, and the final assertion expects them in the order
            // they were sent.
            AnswerRequest(plugin, one + DiscoveryServer.Checksum(one), two + DiscoveryServer.Checksum(two));
            SpinWait.SpinUntil(() => plugin.ServerIpAddresses().Count == 2, 3000);
            plugin.Stop();

            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, plugin.ServerIpAddresses());
        }

        [Fact]
        public void Settings_ChooseGroupAndPort()
        {
            var plugin = NewPlugin("239.0.0.223", 2223);
            using (Serve("Other group", 8081, "239.0.0.223", 2223))
            {
                plugin.Start();
                // Only a server on the non-default group and port exists here, so finding it shows
                // that both settings reach the plug-in.
                Assert.True(SpinWait.SpinUntil(() => plugin.FoundServer, 3000));
                plugin.Stop();
            }

            Assert.Equal("Other group", plugin.ApplicationName);
            Assert.Equal(8081, plugin.Port);
        }

        [Fact]
        public void StartAfterStop_RunsNewRound()
        {
            var stopped = NewPlugin();
            var plugin = NewPlugin();
            using (var server = Serve("First", 8080))
            {
                // Stop within the round: the worker still holds port 11011.
                stopped.Start();
                Assert.True(SpinWait.SpinUntil(() => stopped.FoundServer, 3000));
                stopped.Stop();

                // Stop after the round has ended by itself.
                plugin.Start();
                Assert.True(SpinWait.SpinUntil(() => plugin.FoundServer, 3000));
                Thread.Sleep(1000);
                plugin.Stop();

                // Renaming the running server means a restart that reports Second must have sent a
                // new request and taken a fresh answer.
                server.ServerName = "Second";
                plugin.Start();
                Assert.True(SpinWait.SpinUntil(() => plugin.ApplicationName == "Second", 3000));
                plugin.Stop();
            }

            // One event per round, in order, and the plug-in stopped in the first round keeps the
            // name it found then.
            Assert.Equal(new[] { "First", "First", "Second" }, _raised.Select(e => e.ServerName));
            Assert.Equal("First", stopped.ApplicationName);
        }
    }
}
