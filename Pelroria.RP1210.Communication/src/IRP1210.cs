/*
 * Declares a wrapper over the RP1210 adapter API, through which a client connects to a device and
 * protocol, exchanges raw byte messages and commands, and queries versions, error text and
 * hardware status. Every member except ReadVersion and IsConnected returns a short status.
 */
using System;

namespace Pelroria.RP1210.Communication
{
    public interface IRP1210
    {
        short Connect(IntPtr hwnd, short deviceId, string protocol, int txBufferSize, int rxBufferSize, AppPacketizingStatus packetizingIncomingMessages);

        bool IsConnected { get; }

        short Disconnect();

        short SendMessage(byte[] message, short messageSize, TransmitNotifyStatus notifyStatusOnTx, BlockStatus blockOnSend);

        /// <summary>
        /// The message array is passed by ref, so an implementation may hand back a different
        /// array.
        /// </summary>
        short ReadMessage(ref byte[] message, short bufferSize, BlockStatus blockOnRead);

        short SendCommand(RP1210SendCommands commandNumber, ref byte[] buffer, short size);

        /// <summary>
        /// Unlike the enum overload, this one accepts command numbers that RP1210SendCommands does
        /// not name.
        /// </summary>
        short SendCommand(short commandNumber, ref byte[] buffer, short size);

        void ReadVersion(ref string fpchDllMajorVersion, ref string fpchDllMinorVersion, ref string fpchApiMajorVersion, ref string fpchApiMinorVersion);

        short ReadDetailedVersion(ref string fpchApiVersionInf, ref string fpchDllVersionInfo, ref string fpchFirmwareVersionInfo);

        short GetErrorMsg(short errorCode, ref string fpchDescription);

        short GetLastErrorMsg(short errorCode, ref Int32 subErrorCode, ref string fpchDescription);

        short GetHardwareStatus(ref byte[] buffer, short bufferSize, BlockStatus blockOnRequest);
    }
}
