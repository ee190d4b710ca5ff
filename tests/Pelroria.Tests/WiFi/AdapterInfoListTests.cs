/*
 * Checks AdapterInfoList lookups and AdapterInfo equality against the machine's real network
 * interfaces. The first test needs a loopback interface, because First throws when none is listed.
 * The second test takes whichever interface is listed first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Pelroria.Network;
using Xunit;

namespace Pelroria.Tests.WiFi
{
    public class AdapterInfoListTests
    {
        [Fact]
        public void FindsAnAdapterByNameAndByAddress()
        {
            var list = new AdapterInfoList();
            list.AddRange(NetworkInterface.GetAllNetworkInterfaces().Select(ni => new AdapterInfo(ni)));
            var loopback = list.First(ai => ai.NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback);

            // Lookups by name and by the address as a string both return the stored instance
            // itself, and an unknown name returns null instead of throwing.
            Assert.Same(loopback, list.GetAdapterInfoByName(loopback.AdapterName));
            Assert.Same(loopback, list.GetAdapterInfoByIPAddress(loopback.IPAddress.ToString()));
            Assert.Null(list.GetAdapterInfoByName(loopback.AdapterName + "-none"));
        }

        [Fact]
        public void TwoWrappersOfOneAdapterAreOneKey()
        {
            var adapter = NetworkInterface.GetAllNetworkInterfaces().First();

            // Two wrappers built from the same NetworkInterface collapse into one HashSet entry,
            // and a third new wrapper is found in the set, so equality and hashing follow the
            // wrapped interface.
            var adapters = new HashSet<AdapterInfo> { new AdapterInfo(adapter), new AdapterInfo(adapter) };

            Assert.Single(adapters);
            Assert.Contains(new AdapterInfo(adapter), adapters);
        }
    }
}
