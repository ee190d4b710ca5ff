using System;
using System.Runtime.InteropServices;

namespace Pelroria.RP1210.Communication
{
    //Used in RP1210_IOCTL for RP1210_SET_JBUS_PARAMS and _GET
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SBYTE_ARRAY
    {
        public UInt32 NumOfBytes;

        /// <summary>
        /// Marshaled as a pointer whose length comes from the first field, so NumOfBytes must match
        /// BytePtr's length.
        /// </summary>
        [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)]
        public Byte[] BytePtr;
    }
}
