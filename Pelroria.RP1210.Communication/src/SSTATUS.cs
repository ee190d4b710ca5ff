/*
 * Packed statistic id/value pairs and a counted list of them, laid out for native IOCTL
 * bus-statistics calls.
 */
using System.Runtime.InteropServices;

namespace Pelroria.RP1210.Communication
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SSTATUS
    {
        public uint ParameterID;
        public uint Value;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SSTATUS_LIST
    {
        public uint NumOfParams;

        /// <summary>
        /// The marshaller copies exactly one inline element of this array.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = UnmanagedType.Struct)]
        public SSTATUS[] StatusPtr;
    }
}
