/*
 * Plays the host's side of discovery: it sets the plug-in's client address, group and port from
 * the arguments, starts it, prints the servers it lists or says that none answered, then stops it.
 */
namespace Evvovik.Framework.Plugin.ClientDiscovery.Example
{
    using System;

    /// <summary>
    /// Does the host's part: creates the plug-in, starts it, reads the server it found and stops it.
    /// Arguments: [clientIpAddress=127.0.0.1] [multicastAddress] [multicastPort]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var plugin = new ClientDiscoveryPlugin();
            // One object serves both host contracts; the two variables differ only in which
            // members they expose.
            IInfrastructurePlugin lifecycle = plugin;
            IDiscovery discovery = plugin;

            discovery.ClientIpAddress = args.Length > 0 ? args[0] : "127.0.0.1";
            if (args.Length > 1)
                discovery.MulticastAddress = args[1];
            // int.Parse throws on a non-numeric third argument, so the program ends before Start.
            if (args.Length > 2)
                discovery.MulticastPort = int.Parse(args[2]);

            lifecycle.Start();
            var servers = discovery.ServerIpAddresses();
            if (servers == null)
            {
                Console.WriteLine("No server answered.");
            }
            else
            {
                Console.WriteLine("Servers found: {0}", string.Join(", ", servers));
                Console.WriteLine("FoundServer: {0}, ServerIpAddress: {1}, Port: {2}, ApplicationName: {3}",
                    discovery.FoundServer, discovery.ServerIpAddress, discovery.Port, discovery.ApplicationName);
            }

            lifecycle.Stop();
        }
    }
}
