using Xunit;

// Multicast is a static singleton bound to the fixed UDP port 11011.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evvovik.Framework.Plugin.ClientDiscovery.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using Xunit.Abstractions;
    using Xunit.Sdk;

    /// <summary>
    /// Runs the tests in the order they are written: Multicast keeps the servers it found for the life of the process.
    /// </summary>
    public class WrittenOrder : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.ToRuntimeMethod().MetadataToken);
        }
    }

    [TestCaseOrderer("Evvovik.Framework.Plugin.ClientDiscovery.Tests.WrittenOrder", "ClientDiscovery.Tests")]
    public class DiscoveryTests : IDisposable
    {
        private readonly ConcurrentQueue<MulticastEventArgs> _raised = new ConcurrentQueue<MulticastEventArgs>();

        public DiscoveryTests()
        {
            Multicast.MulticastHandler += OnMulticastHandler;
        }

        public void Dispose()
        {
            Multicast.MulticastHandler -= OnMulticastHandler;
        }

        private void OnMulticastHandler(object sender, MulticastEventArgs e)
        {
            _raised.Enqueue(e);
        }

        private static ClientDiscoveryPlugin NewPlugin(string multicastAddress = "239.0.0.222", int multicastPort = 2222)
        {
            return new ClientDiscoveryPlugin { ClientIpAddress = "127.0.0.1", MulticastAddress = multicastAddress, MulticastPort = multicastPort };
        }

        [Fact]
        public void NoServerAnswering_ReturnsNoServers()
        {
            var plugin = NewPlugin();
            plugin.Start();
            Assert.Null(plugin.ServerIpAddresses());
            plugin.Stop();
            Assert.False(plugin.FoundServer);
            Assert.Empty(_raised);
        }
    }
}
