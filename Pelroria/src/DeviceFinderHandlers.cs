/*
 * Declares callback signatures for a finished device search, each found device's settings, and
 * diagnostic text lines.
 */
using System.Net.Sockets;
using System.Timers;

namespace Pelroria
{
    public delegate void FindCompleteHandler(DeviceFinder df);
    public delegate void DeviceFoundHandler(IWiFiSettings deviceSettings);
}

namespace Pelroria.Windows.Forms
{
    public delegate void WriteDiagHandler(string msg);
}
