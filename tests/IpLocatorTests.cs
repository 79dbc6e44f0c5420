/*
 * Points IpLocator's static host list at a local IpServices instance for each test and restores
 * the list afterwards. The tests check the current address, lookups by server type, and the
 * results when the services are gone.
 */
using System;
using EvteNex.DiffusionCore.IPLocation;
using IpLocatorStandIn;
using Xunit;

namespace EvteNex.DiffusionCore.Tests
{
    /// <summary>
    /// IpLocator against the stand-in for its public services (stubs/IpLocator); the DNS probe
    /// looks up localhost.
    /// </summary>
    public class IpLocatorTests : IDisposable
    {
        /// <summary>
        /// Hosts is static, so the previous list is kept here and put back in Dispose, which xUnit
        /// calls after each test.
        /// </summary>
        private readonly string[] theHosts = IpLocator.Hosts;
        private readonly IpServices theServices = new IpServices();

        public IpLocatorTests()
        {
            // The list holds three service entries, then localhost, the host the DNS probe looks
            // up.
            IpLocator.Hosts = new[] { theServices.Host, theServices.Host, theServices.Host, "localhost" };
        }

        public void Dispose()
        {
            IpLocator.Hosts = theHosts;
            theServices.Dispose();
        }

        [Fact]
        public void TheCurrentAddressAndItsLocationComeFromTheServices()
        {
            Assert.Equal("127.0.0.1", IpLocator.GetCurrentIp());

            var location = IpLocator.LookupCurrentIp();
            Assert.Equal("127.0.0.1", location.IpAddress);
        }

        [Fact]
        public void AnotherAddressIsLookedUpByEachServerType()
        {
            // GeoBytes fills IpAddress and Cdyne fills Ip, and each leaves the other one null; an
            // unknown server type of 0 gives null.
            var geoBytes = IpLocator.LookupCustomIp("10.1.2.3", IpServerType.GeoBytes);
            Assert.Equal("10.1.2.3", geoBytes.IpAddress);
            Assert.Null(geoBytes.Ip);

            var cdyne = IpLocator.LookupCustomIp("10.1.2.4", IpServerType.Cdyne);
            Assert.Equal("10.1.2.4", cdyne.Ip);
            Assert.Null(cdyne.IpAddress);
            Assert.Null(IpLocator.LookupCustomIp("10.1.2.5", 0));
        }

        [Fact]
        public void UnreachableServicesGiveNoAnswer()
        {
            // Disposing the services early leaves nothing to answer, so GetCurrentIp gives an
            // empty string and both lookups give null.
            theServices.Dispose();

            Assert.Equal("", IpLocator.GetCurrentIp());
            Assert.Null(IpLocator.LookupCurrentIp());
            Assert.Null(IpLocator.LookupCustomIp("10.1.2.3", IpServerType.GeoBytes));
        }
    }
}
