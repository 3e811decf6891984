// Stand-in for the host framework that loads the plug-in: its plug-in contracts
// and its shared logger, with only the members that the plug-in and a host use.
namespace Evvovik.Framework
{
    using System.Collections.Generic;
    using NLog;

    /// <summary>
    /// Lifecycle of a plug-in, as the host calls it.
    /// </summary>
    public interface IInfrastructurePlugin
    {
        bool IsStarted { get; }

        void Start();

        void Stop();
    }

    /// <summary>
    /// Discovery of a server, as the host reads it.
    /// </summary>
    public interface IDiscovery
    {
        string ClientIpAddress { get; set; }

        string MulticastAddress { get; set; }

        int MulticastPort { get; set; }

        List<string> ServerIpAddresses();

        bool FoundServer { get; }

        string ServerIpAddress { get; }

        int Port { get; }

        string ApplicationName { get; }
    }

    public static class WebApiHelper
    {
        public static readonly Logger Logger = LogManager.GetLogger("WebApiHelper");
    }
}
