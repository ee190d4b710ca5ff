/*
 * Command-line walk-through of RP1210Impl. The first two arguments choose the vendor library and
 * the protocol, and each further argument is one message in hex. Connect comes first, the other
 * calls run while connected, and Disconnect comes last, all inside a using block that disposes the
 * instance. The exit code is 2 for too few arguments, 1 for a failed connect and 0 for a finished
 * run.
 */
using System;
using System.Globalization;
using System.Linq;
using Pelroria.RP1210.Communication;

namespace RP1210Example
{
    /// <summary>
    /// Connects to a vendor's adapter (device 1), prints its versions, sends each message given with
    /// echo on, prints what it reads back and the CAN statistics, and disconnects.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: RP1210Example VENDOR PROTOCOL [HEXBYTES...]");
                return 2;
            }

            using (var rp1210 = new RP1210Impl(args[0]))
            {
                var clientId = rp1210.Connect(1, args[1]);
                // IsConnected is tested instead of the returned short. On failure that short holds
                // the vendor's error code, which is printed with its text.
                if (!rp1210.IsConnected)
                {
                    Console.Error.WriteLine("Connect failed: ({0}) {1}", clientId, ErrorText(rp1210, clientId));
                    return 1;
                }

                string dllMajor = "", dllMinor = "", apiMajor = "", apiMinor = "", api = "", dll = "", firmware = "";
                rp1210.ReadVersion(ref dllMajor, ref dllMinor, ref apiMajor, ref apiMinor);
                rp1210.ReadDetailedVersion(ref api, ref dll, ref firmware);
                Console.WriteLine("DLL {0}.{1}, API {2}.{3}: {4}; {5}; {6}", dllMajor, dllMinor, apiMajor, apiMinor, api, dll, firmware);

                // Filters are opened and echo is turned on before sending, so each message sent is
                // also queued for reading and appears in the read loop below.
                rp1210.SetAllFilterStatesToPass();
                rp1210.SetEcho(EchoStatus.On);
                foreach (var hex in args.Skip(2))
                {
                    // Each pair of characters becomes one byte, so "0A1B" gives { 0x0A, 0x1B }. An
                    // odd last character is dropped, and a non-hex pair makes byte.Parse throw.
                    var message = Enumerable.Range(0, hex.Length / 2)
                        .Select(i => byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber)).ToArray();
                    var result = rp1210.SendMessage(message, (short)message.Length, TransmitNotifyStatus.NoNotify, BlockStatus.On);
                    Console.WriteLine(result == 0 ? "Sent " + hex : $"Not sent {hex}: ({result}) {ErrorText(rp1210, result)}");
                }

                var buffer = new byte[2048];
                short count;
                // Non-blocking reads drain the queue. A return of 0 (nothing left) or a negative
                // error code ends the loop, and a positive return is the number of bytes to print.
                while ((count = rp1210.ReadMessage(ref buffer, (short)buffer.Length, BlockStatus.Off)) > 0)
                {
                    Console.WriteLine("Read " + BitConverter.ToString(buffer, 0, count).Replace("-", ""));
                }

                uint load = 0, errorFrames = 0;
                rp1210.GetCANBusLoad(ref load);
                rp1210.GetCANErrorFrameCount(ref errorFrames);
                // The raw load is divided by ten and printed as a percentage, so a value of 16
                // prints as 1.6 %.
                Console.WriteLine("CAN bus load {0:0.0} %, error frames {1}", load / 10.0, errorFrames);
                rp1210.Disconnect();
            }
            return 0;
        }

        private static string ErrorText(RP1210Impl rp1210, short code)
        {
            // The message text starts as an empty string and is trimmed before use.
            var text = "";
            rp1210.GetErrorMsg(code, ref text);
            return text.Trim();
        }
    }
}
