/*
 * Connection states a device can report, with fixed integer codes, hidden from COM.
 */
using System.Runtime.InteropServices;

namespace Pelroria
{
    [ComVisibleAttribute(false)]
    public enum OnlineStatus
    {
        Unknown = 0,
        Online = 1,
        Offline = 2,
        NoAccess = 3,
        Busy = 4,
        Unreachable = 5,
    }
}
