/*
 * Tests DeviceFinder searches end to end. The module list comes from WIFI_MODULES, and each
 * ModuleNetworkFact test is skipped when that variable is unset, while the handler check runs
 * everywhere. Search writes the favorites to a temporary file, starts one or more searches back to
 * back, and waits up to 60 seconds for every FindComplete while pumping Windows messages. A
 * module's flag sets what a plain search should report: no flag means found online, "outside"
 * means found but unreachable, and "own" means found only when listed as a favorite. Modules of
 * another OEM id are not reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Pelroria.Windows.Forms;
using Xunit;

namespace Pelroria.Tests.WiFi
{
    /// <summary>
    /// Runs only inside the network namespaces of stubs/wifi-network.sh (./test.sh), where WIFI_MODULES
    /// lists the modules the module stand-in serves, so that no search reaches the machine's own
    /// interfaces.
    /// </summary>
    public sealed class ModuleNetworkFactAttribute : FactAttribute
    {
        /// <summary>
        /// Setting Skip in the constructor makes xUnit report the test as skipped instead of
        /// running it.
        /// </summary>
        public ModuleNetworkFactAttribute()
        {
            if (Environment.GetEnvironmentVariable("WIFI_MODULES") == null)
            {
                Skip = "needs the module stand-in's network namespaces (./test.sh)";
            }
        }
    }

    public class DeviceFinderTests
    {
        private class Module
        {
            public string Type, Address, Mac, Name, Flag;
            public uint OemId;
        }

        // TYPE,ADDRESS,MAC,OEMID,NAME[,FLAG], as the module stand-in takes them.
        private static readonly Module[] Modules = (Environment.GetEnvironmentVariable("WIFI_MODULES") ?? "")
            .Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(spec => spec.Split(','))
            .Select(f => new Module { Type = f[0], Address = f[1], Mac = f[2], OemId = uint.Parse(f[3]), Name = f[4], Flag = f.Length > 5 ? f[5] : "" })
            .ToArray();

        /// <summary>
        /// The first listed module fixes the OEM id searched for. With WIFI_MODULES unset the array
        /// is empty and reading this throws, which only the skipped tests would do.
        /// </summary>
        private static uint OemId => Modules[0].OemId;

        private static List<IWiFiSettings> Search(params string[] favorites) => Search(1, favorites);

        private static List<IWiFiSettings> Search(int searches, params string[] favorites)
        {
            // A new temporary file per call keeps one test's favorites out of the next, and
            // finally deletes it even when the wait times out.
            var file = Path.GetTempFileName();
            try
            {
                // The favorites are saved through one FavoritesManager, and the finder gets a
                // second manager on the same file.
                new FavoritesManager(file).SaveFavorites(favorites);
                var finder = new DeviceFinder((int)OemId, new FavoritesManager(file));
                var found = new List<IWiFiSettings>();
                var completed = 0;
                // DeviceFound and FindComplete fire off this thread, so the list is locked and the
                // counter is incremented atomically.
                finder.DeviceFound += settings => { lock (found) found.Add(settings); };
                finder.FindComplete += f => Interlocked.Increment(ref completed);

                for (var i = 0; i < searches; i++)
                {
                    // Searches are started without waiting for each other, so with searches = 2
                    // the second starts while the first is still running.
                    finder.FindDevices();
                }
                var deadline = DateTime.Now.AddSeconds(60);
                // The loop stops at the deadline or once every search has completed, and the
                // assertion after it fails the test on a timeout.
                while (completed < searches && DateTime.Now < deadline)
                {
                    // FormDiagnostics is written to through Invoke, so this thread pumps messages.
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                Assert.Equal(searches, completed);
                return found;
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// SingleOrDefault gives null when the module was not reported and throws if the same MAC
        /// appears twice in the list.
        /// </summary>
        private static IWiFiSettings Found(IEnumerable<IWiFiSettings> found, Module module)
        {
            return found.SingleOrDefault(s => s.HardwareAddress == module.Mac);
        }

        [ModuleNetworkFact]
        public void FindsTheModulesOfItsOemIdAndReadsTheirSettings()
        {
            List<IWiFiSettings> found;
            using (var diagnostics = new FormDiagnostics())
            {
                // The window is shown so that DeviceFinder, which finds it through the Mediator,
                // writes its log there during the search.
                diagnostics.Show();
                found = Search();
                // Controls[0] is the form's only control, its TextBox, so its Text holds the whole
                // log.
                var log = diagnostics.Controls[0].Text;
                Assert.Contains("Search Started", log);
                Assert.Contains($"({IPAddress.Broadcast}) Tx: 00 00 00 F6", log);
                Assert.Contains($"({Modules[0].Address}) Rx (0030): 00 00 00 F7", log);
                diagnostics.Close();
            }

            foreach (var module in Modules)
            {
                var settings = Found(found, module);
                // A module flagged "outside" is still reported, but as Unreachable.
                if (module.Flag == "outside")
                {
                    Assert.Equal(OnlineStatus.Unreachable, settings.OnlineStatus);
                }
                else if (module.OemId != OemId || module.Flag == "own")
                {
                    // Modules of another OEM id, and modules flagged "own" that only a favorite
                    // reaches, are absent from a plain search.
                    Assert.Null(settings);
                }
                else
                {
                    Assert.Equal(module.Name, settings.DeviceName);
                    Assert.Equal(IPAddress.Parse(module.Address), settings.IPAddress);
                    Assert.Equal(OnlineStatus.Online, settings.OnlineStatus);
                    Assert.Equal(OemId, settings.OEMID);
                    // The type-specific results are checked too: the settings only the Lantronix
                    // type carries, or the firmware version for the other type.
                    if (module.Type == "lantronix")
                    {
                        var lantronix = (LantronixSettings)settings;
                        Assert.Equal(IPAddress.Parse(module.Address), lantronix.ConfiguredIpAddress);
                        Assert.Equal(IPAddress.Parse("255.255.255.0"), lantronix.Subnet);
                        Assert.Equal("YARD-NET", lantronix.SSID);
                        Assert.Equal("7.10.0.0R4", lantronix.FirmwareVersion);
                    }
                    else
                    {
                        Assert.IsType<TICC3200Settings>(settings);
                        Assert.Equal("1.2", settings.FirmwareVersion);
                    }
                }
            }
        }

        [ModuleNetworkFact]
        public void ASecondSearchWhileOneRunsFindsTheModulesAgain()
        {
            // Search(2) binds to the int overload and starts two searches back to back.
            var found = Search(2);

            foreach (var module in Modules.Where(m => m.OemId == OemId && m.Flag == ""))
            {
                // Each search reports every unflagged module of the OEM separately, so each MAC
                // turns up once per search, twice in all.
                Assert.Equal(2, found.Count(s => s.HardwareAddress == module.Mac));
            }
        }

        [Fact]
        public void SearchingWithoutHandlersThrows()
        {
            var finder = new DeviceFinder(0, new FavoritesManager("unused.ini"));
            // With no handlers attached, FindDevices throws at once, so this plain Fact needs no
            // module network.
            Assert.Throws<ApplicationException>(() => finder.FindDevices());
        }

        [ModuleNetworkFact]
        public void FindsAFavoriteThatNoBroadcastReaches()
        {
            var favorite = Modules.First(m => m.Flag == "own");

            // The address string binds to the params overload and becomes the only favorite, and
            // the cast requires the module to come back as Lantronix settings.
            var settings = (LantronixSettings)Found(Search(favorite.Address), favorite);

            Assert.Equal(favorite.Name, settings.DeviceName);
            Assert.Equal(OnlineStatus.Online, settings.OnlineStatus);
        }

        [ModuleNetworkFact]
        public void WritesTheSettingsOfAModuleOverTheNetwork()
        {
            var module = Modules.First(m => m.Type == "lantronix" && m.OemId == OemId && m.Flag == "");
            var settings = (LantronixSettings)Found(Search(), module);
            var finder = new DeviceFinder((int)OemId, new FavoritesManager("unused.ini"));
            // Keeps the first three octets of the module's address and sets the last one to 99.
            var newAddress = IPAddress.Parse(module.Address.Substring(0, module.Address.LastIndexOf('.')) + ".99");
            try
            {
                settings.DeviceName = "RENAMED-UNIT";
                settings.ConfiguredIpAddress = newAddress;
                new LantronixSocketDevice(settings, finder).SetConfiguration();

                // The new settings object gets only the address and adapter of the found module,
                // so the name and configured address it ends up with can only come from the
                // module.
                var readBack = new LantronixSettings { IPAddress = settings.IPAddress, AdapterInfo = settings.AdapterInfo };
                new LantronixSocketDevice(readBack, finder).GetConfiguration();
                Assert.Equal("RENAMED-UNIT", readBack.DeviceName);
                Assert.Equal(newAddress, readBack.ConfiguredIpAddress);
            }
            finally
            {
                // Writes the original name and address back whatever happened, because the modules
                // keep their settings for the rest of the run and later tests expect the
                // originals.
                settings.DeviceName = module.Name;
                settings.ConfiguredIpAddress = IPAddress.Parse(module.Address);
                new LantronixSocketDevice(settings, finder).SetConfiguration();
            }
        }
    }
}
