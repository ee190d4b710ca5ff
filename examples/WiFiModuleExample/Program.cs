/*
 * Builds a list window and the diagnostics window, then starts a DeviceFinder search for the given
 * OEM id once the list window is shown. Each module reported through DeviceFound is added as one
 * row of name, IP address, MAC address, firmware and status. With no arguments the OEM id is 0,
 * and the favorites file is favorites.ini resolved against the current directory.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Pelroria;
using Pelroria.Windows.Forms;

namespace WiFiModuleExample
{
    /// <summary>
    /// Usage: WiFiModuleExample OEMID [FAVORITES.INI]. Lists the WiFi modules of the OEM id that
    /// DeviceFinder finds, with the diagnostics window beside the list.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // int.Parse throws on a non-numeric first argument, so a bad OEM id stops the program
            // here.
            var oemId = args.Length > 0 ? int.Parse(args[0]) : 0;
            var favoritesFile = Path.GetFullPath(args.Length > 1 ? args[1] : "favorites.ini");

            var window = new Form { Text = "WiFi modules, OEM id " + oemId, Width = 640, Height = 400, StartPosition = FormStartPosition.Manual };
            var list = new DeviceListView { View = View.Details, Dock = DockStyle.Fill };
            foreach (var column in new[] { "Name", "IP address", "MAC address", "Firmware", "Status" })
            {
                list.Columns.Add(column, 120);
            }
            window.Controls.Add(list);
            // FormDiagnostics is created before the search starts because its constructor
            // registers it with the Mediator. Left = window.Width puts its left edge at the list
            // window's width.
            var diagnostics = new FormDiagnostics { Width = 640, Height = 400, StartPosition = FormStartPosition.Manual, Left = window.Width };

            // DeviceFinder raises its events on its search thread.
            var finder = new DeviceFinder(oemId, new FavoritesManager(favoritesFile));
            // BeginInvoke moves each row add onto the UI thread that owns the list window. It does
            // not wait for the add, so the search thread is not held up by the UI.
            finder.DeviceFound += settings => window.BeginInvoke((Action)(() => list.Items.Add(new ListViewItem(new[]
            {
                settings.DeviceName, settings.IPAddress.ToString(), settings.HardwareAddress, settings.FirmwareVersion,
                settings.OnlineStatus.ToString()
            }))));
            finder.FindComplete += f => window.BeginInvoke((Action)(() => window.Text += ": search complete"));
            // The search starts in Shown rather than before Application.Run, so the window handle
            // that BeginInvoke needs already exists when the first event arrives.
            window.Shown += (sender, e) =>
            {
                diagnostics.Show();
                finder.FindDevices();
            };
            Application.Run(window);
        }
    }
}
