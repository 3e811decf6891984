/*
 * Wraps the static multicast discovery in a plugin object. Start hands the configured client
 * address to Multicast, subscribes to its event and starts the worker. The event handler copies
 * the found server's details into this object's properties, and Stop unsubscribes and waits for
 * the worker to end. Callers then poll ServerIpAddresses, which waits briefly for a result.
 * MulticastAddress and MulticastPort read and write the shared static settings directly.
 */
namespace Evvovik.Framework.Plugin.ClientDiscovery
{
    using System;

    public class ClientDiscoveryPlugin : MarshalByRefObject, IInfrastructurePlugin, IDiscovery
    {
        public bool IsStarted { get; private set; }

        public string BaseAddress { get; set; }

        public string ApplicationName { get; set; }

        /// <summary>
        /// Calling Start while already started runs Stop first, which detaches the handler so it is
        /// not attached twice and joins the old worker thread before a new one can be created.
        /// </summary>
        public void Start()
        {
            if (IsStarted)
            {
                Stop();
            }

            Multicast.ClientIpAddress = ClientIpAddress;
            Multicast.MulticastHandler += OnMulticastHandler;
            Multicast.Instance().Start();
            IsStarted = true;
            WebApiHelper.Logger.Trace("Start MEF ClientDiscoveryPlugin: AppDomain: {0}", AppDomain.CurrentDomain.FriendlyName);
        }

        /// <summary>
        /// Handles the Multicast-Event.
        /// </summary>
        private void OnMulticastHandler(object sender, MulticastEventArgs e)
        {
            // Runs on the discovery worker thread after a successful exchange; IsStarted mirrors
            // Multicast.IsRunning, which is still set at that moment.
            ApplicationName = e.ServerName;
            ClientIpAddress = e.ClientIpAddress;
            Port = e.ServerPort;
            ServerIpAddress = e.ServerIpAddress;
            IsStarted = Multicast.IsRunning;
            FoundServer = true;
            WebApiHelper.Logger.Trace("Found server at {0}", e.ServerIpAddress);
        }

        /// <summary>
        /// Stops the discovery.
        /// </summary>
        public void Stop()
        {
            Multicast.MulticastHandler -= OnMulticastHandler;
            // Blocks until the worker thread has ended, which can include several send-and-wait
            // rounds plus its final 500 ms pause.
            Multicast.Instance().Stop();
            IsStarted = Multicast.IsRunning;
            WebApiHelper.Logger.Trace("Stop MEF ClientDiscoveryPlugin: AppDomain: {0}", AppDomain.CurrentDomain.FriendlyName);
        }

        public bool FoundServer { get; private set; }

        public System.Collections.Generic.List<string> ServerIpAddresses()
        {
            // Polls up to 20 times with 50 ms pauses, about one second in all. It returns the list
            // instance held by Multicast itself, or null when nothing was found in time.
            for (int j = 0; j < 20; j++)
            {
                if (FoundServer && (Multicast.ServerIpAddresses != null) && (Multicast.ServerIpAddresses.Count > 0))
                {
                    return Multicast.ServerIpAddresses;
                }

                System.Threading.Thread.Sleep(50);
            }

            return null;
        }

        public string ClientIpAddress { get; set; }

        public string MulticastAddress
        {
            get { return Multicast.MulticastAddress; }
            set { Multicast.MulticastAddress = value; }
        }

        public int MulticastPort
        {
            get { return Multicast.MulticastPort; }
            set { Multicast.MulticastPort = value; }
        }

        public int Port { get; set; }

        public string ServerIpAddress { get; private set; }

        /// <summary>
        /// Returning null gives the remoting object an infinite lease, so a lease timeout does not
        /// end its lifetime.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
