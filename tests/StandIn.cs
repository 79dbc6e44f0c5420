using System;
using DiffusionServerStandIn;
using EvteNex.DiffusionCore.Connection;

namespace EvteNex.DiffusionCore.Tests
{
    /// <summary>
    /// Starts the server stand-in (stubs/DiffusionServer) in-process on free loopback ports, and
    /// gives server details for it that accept its self-signed certificate.
    /// </summary>
    internal static class StandIn
    {
        public static StandInServer Start(Action<StandInSettings> configure = null)
        {
            var settings = StandInSettings.AnyFreePorts();
            settings.Log = null;
            if (configure != null)
            {
                configure(settings);
            }
            var server = new StandInServer(settings);
            server.Start();
            return server;
        }

        public static IServerDetails Details(StandInServer server, string scheme = "dpt")
        {
            var details = (ServerDetailsImpl)ConnectionFactory.CreateServerDetails(server.Url(scheme));
            details.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            return details;
        }
    }
}
