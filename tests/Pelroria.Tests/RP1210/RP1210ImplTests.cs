/*
 * Tests RP1210Impl against the adapter libraries named ADAPTER and SOFTRP32, on device 1. Most
 * tests get a connected instance from Connected, send through Send (which requires a zero result),
 * and read back through Read (which polls once without blocking). The values pinned here are what
 * these libraries return: client ids, error codes, version strings, statistics and configuration
 * values. The last test covers UnmanagedDllLoader separately, loading the C library by file name.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using Pelroria.RP1210.Communication;
using Xunit;

namespace Pelroria.Tests.RP1210
{
    /// <summary>
    /// RP1210Impl against the adapter stand-in (stubs/rp1210): ADAPTER.DLL, and SOFTRP32.DLL for the
    /// Softing statistics path.
    /// </summary>
    public class RP1210ImplTests
    {
        private const string Vendor = "ADAPTER";
        private const short Device = 1;
        // The stand-in's bus runs at 10 kbit/s; a frame holds 13 bytes at most.
        private const int BusBitsPerSecond = 10000;

        /// <summary>
        /// Fails the test unless Connect returns a client id in 0-127. The caller owns the returned
        /// instance and disposes it.
        /// </summary>
        private static RP1210Impl Connected(string vendor = Vendor, string protocol = "CAN")
        {
            var rp1210 = new RP1210Impl(vendor);
            Assert.InRange(rp1210.Connect(Device, protocol), (short)0, (short)127);
            return rp1210;
        }

        private static byte[] Read(RP1210Impl rp1210)
        {
            var buffer = new byte[64];
            // With BlockStatus.Off the call returns at once. Take(count) turns a count of zero or
            // below into an empty array, which is how the tests assert that nothing was queued.
            var count = rp1210.ReadMessage(ref buffer, (short)buffer.Length, BlockStatus.Off);
            return buffer.Take(count).ToArray();
        }

        private static void Send(RP1210Impl rp1210, byte[] message)
        {
            Assert.Equal(0, rp1210.SendMessage(message, (short)message.Length, TransmitNotifyStatus.NoNotify, BlockStatus.Off));
        }

        [Fact]
        public void ConnectsOneClientAndDisconnectsIt()
        {
            using (var rp1210 = new RP1210Impl(Vendor))
            {
                // Before any Connect the id is NotConnected rather than 0, because 0 is a valid
                // client id.
                Assert.Equal((short)RP1210ApiConstants.NotConnected, rp1210.ClientId);

                var clientId = rp1210.Connect(Device, "J1939", 16, 16);

                Assert.InRange(clientId, (short)0, (short)127);
                Assert.True(rp1210.IsConnected);
                Assert.Equal(clientId, rp1210.ClientId);
                // A second Connect on the same instance is refused with ErrAlreadyConnected and
                // leaves the first client's id in place.
                Assert.Equal((short)RP1210ReturnStatus.ErrAlreadyConnected, rp1210.Connect(Device, "CAN"));
                Assert.Equal(clientId, rp1210.ClientId);

                Assert.Equal(0, rp1210.Disconnect());
                Assert.False(rp1210.IsConnected);
                // Disconnect returns 0, clears IsConnected and restores NotConnected. The same
                // instance can then connect again through the overload that takes a window handle
                // and a packetizing status.
                Assert.Equal((short)RP1210ApiConstants.NotConnected, rp1210.ClientId);
                Assert.InRange(rp1210.Connect(IntPtr.Zero, Device, "CAN", 16, 16, AppPacketizingStatus.On), (short)0, (short)127);
            }
        }

        [Fact]
        public void AConnectTheVendorRefusesGivesTheVendorsCode()
        {
            using (var rp1210 = new RP1210Impl(Vendor))
            {
                // A refused Connect returns the vendor's own error code and leaves the instance
                // unconnected: an unknown protocol gives InvalidProtocol, and device 77, which the
                // library does not offer, gives InvalidDevice.
                Assert.Equal((short)RP1210ErrorCodes.InvalidProtocol, rp1210.Connect(Device, "NO_SUCH_PROTOCOL"));
                Assert.False(rp1210.IsConnected);
                Assert.Equal((short)RP1210ErrorCodes.InvalidDevice, rp1210.Connect(77, "CAN"));
                Assert.Equal((short)RP1210ApiConstants.NotConnected, rp1210.ClientId);
            }
        }

        [Fact]
        public void AVendorLibraryThatDoesNotExistIsNotLoaded()
        {
            // Loading fails inside the constructor, before any Connect, as a Win32Exception whose
            // native error code is pinned here.
            Assert.Equal(126, Assert.Throws<Win32Exception>(() => new RP1210Impl("NO_SUCH_VENDOR")).NativeErrorCode);
        }

        [Fact]
        public void EveryCallAfterDisposeThrows()
        {
            var rp1210 = Connected();
            rp1210.Dispose();
            var buffer = new byte[1];

            // After Dispose, both Connect and the raw SendCommand throw ObjectDisposedException,
            // even though the instance was connected when it was disposed.
            Assert.Throws<ObjectDisposedException>(() => rp1210.Connect(Device, "CAN"));
            Assert.Throws<ObjectDisposedException>(() => rp1210.SendCommand(RP1210SendCommands.ResetDevice, ref buffer, 0));
        }

        [Fact]
        public void SentMessagesAreReadBackInOrderWhileEchoIsOn()
        {
            using (var rp1210 = Connected())
            {
                var first = new byte[] { 0x00, 0x18, 0xFE, 0xF1, 0x00, 0x11, 0x22 };
                var second = new byte[] { 0x01, 0x0C, 0xF0, 0x04, 0x00, 0x33 };
                // Filters are set to pass first so that echoed messages are not discarded on their
                // way back.
                rp1210.SetAllFilterStatesToPass();

                Send(rp1210, first);
                // With echo still off, a sent message is not queued for reading, so this read is
                // empty.
                Assert.Empty(Read(rp1210));

                Assert.Equal(0, rp1210.SetEcho(EchoStatus.On));
                Send(rp1210, first);
                Send(rp1210, second);

                // With echo on, messages come back one per read in the order sent, and a third
                // read finds the queue empty.
                Assert.Equal(first, Read(rp1210));
                Assert.Equal(second, Read(rp1210));
                Assert.Empty(Read(rp1210));
            }
        }

        [Fact]
        public void FiltersDiscardThenPassMessages()
        {
            using (var rp1210 = Connected())
            {
                var message = new byte[] { 0x00, 0x00, 0x00, 0x07, 0xDF, 0x02, 0x01, 0x0D };
                var echoOn = new byte[] { (byte)EchoStatus.On };
                // Echo is switched on through the SendCommand overload that takes a short command
                // number, with a one-byte EchoStatus payload, instead of through SetEcho.
                Assert.Equal(0, rp1210.SendCommand((short)RP1210SendCommands.EchoTransmittedMessages, ref echoOn, 1));

                Assert.Equal(0, rp1210.SetAllFiltersStatesToDiscard());
                Send(rp1210, message);
                // With every filter set to discard, even the echoed message is dropped.
                Assert.Empty(Read(rp1210));

                Assert.Equal(0, rp1210.SetAllFilterStatesToPass());
                Send(rp1210, message);
                Assert.Equal(message, Read(rp1210));

                var unused = new byte[1];
                // A J1939 baud command on a CAN connection is refused with CommandNotSupported.
                Assert.Equal((short)RP1210ErrorCodes.CommandNotSupported, rp1210.SendCommand(RP1210SendCommands.SetJ1939Baud, ref unused, 1));
            }
        }

        [Fact]
        public void ReadsTheVersions()
        {
            using (var rp1210 = Connected())
            {
                string dllMajor = "", dllMinor = "", apiMajor = "", apiMinor = "";
                rp1210.ReadVersion(ref dllMajor, ref dllMinor, ref apiMajor, ref apiMinor);
                // ReadVersion fills the four parts as separate strings, and this library reports
                // DLL 1.0 and API 3.0.
                Assert.Equal(new[] { "1", "0", "3", "0" }, new[] { dllMajor, dllMinor, apiMajor, apiMinor });

                string api = "", dll = "", firmware = "";
                Assert.Equal(0, rp1210.ReadDetailedVersion(ref api, ref dll, ref firmware));
                // The detailed DLL string begins with the vendor name followed by ".DLL".
                Assert.StartsWith(Vendor + ".DLL", dll);
                Assert.NotEmpty(firmware);
            }
        }

        [Fact]
        public void GivesTheTextOfAnErrorAndTheClientsLastError()
        {
            using (var rp1210 = Connected())
            {
                // Fourteen bytes is one more than a frame can hold, so the library rejects the
                // send with MessageTooLong.
                var tooLong = new byte[14];
                var code = rp1210.SendMessage(tooLong, (short)tooLong.Length, TransmitNotifyStatus.NoNotify, BlockStatus.Off);
                Assert.Equal((short)RP1210ErrorCodes.MessageTooLong, code);

                var text = "";
                Assert.Equal(0, rp1210.GetErrorMsg(code, ref text));
                Assert.NotEmpty(text);

                int subErrorCode = 0;
                var lastText = "";
                Assert.Equal(0, rp1210.GetLastErrorMsg(code, ref subErrorCode, ref lastText));
                // GetLastErrorMsg reports the same code as its sub-error code and gives the same
                // text that GetErrorMsg gave.
                Assert.Equal(code, subErrorCode);
                Assert.Equal(text, lastText);

                // A code with no text, such as 9999, gives CodeNotFound instead of 0.
                Assert.Equal((short)RP1210ErrorCodes.CodeNotFound, rp1210.GetErrorMsg(9999, ref text));
            }
        }

        [Fact]
        public void HardwareStatusCountsTheConnectedClients()
        {
            // Two instances are connected at once, one per using, so the library has two clients
            // when the status is read.
            using (var first = Connected())
            using (Connected())
            {
                var buffer = new byte[16];
                Assert.Equal(0, first.GetHardwareStatus(ref buffer, (short)buffer.Length, BlockStatus.Off));
                // Only the first two status bytes are checked: 1, then 2, the second matching the
                // two clients connected above.
                Assert.Equal(1, buffer[0]);
                Assert.Equal(2, buffer[1]);

                var tooSmall = new byte[8];
                // An 8-byte buffer is refused with MessageTooLong, while the 16-byte buffer above
                // is enough.
                Assert.Equal((short)RP1210ErrorCodes.MessageTooLong, first.GetHardwareStatus(ref tooSmall, (short)tooSmall.Length, BlockStatus.Off));
            }
        }

        /// <summary>
        /// Runs once per library, so both statistics paths are checked against the same
        /// expectations.
        /// </summary>
        [Theory]
        [InlineData(Vendor)]
        [InlineData("SOFTRP32")]
        public void CanStatisticsFollowTheMessagesSent(string vendor)
        {
            using (var rp1210 = Connected(vendor))
            {
                Assert.Equal(0, rp1210.ClearCANBusStats());
                uint errorFramesBefore = 0;
                // The error-frame count is read after clearing and used as the base, so the check
                // below does not depend on clearing having reset it.
                Assert.Equal(0, rp1210.GetCANErrorFrameCount(ref errorFramesBefore));
                var messages = new[] { new byte[13], new byte[7] };
                foreach (var message in messages)
                {
                    Send(rp1210, message);
                }
                var tooLong = new byte[14];
                // This 14-byte send fails and its result is ignored. It adds one error frame and
                // nothing to the load.
                rp1210.SendMessage(tooLong, (short)tooLong.Length, TransmitNotifyStatus.NoNotify, BlockStatus.Off);

                uint load = 0, errorFrames = 0;
                Assert.Equal(0, rp1210.GetCANBusLoad(ref load));
                Assert.Equal(0, rp1210.GetCANErrorFrameCount(ref errorFrames));
                // The 13 + 7 = 20 bytes sent are 160 bits, and 160 * 1000 / 10000 = 16, which
                // RP1210Example would print as 1.6 %.
                Assert.Equal((uint)(messages.Sum(m => m.Length) * 8 * 1000 / BusBitsPerSecond), load);
                Assert.Equal(errorFramesBefore + 1, errorFrames);

                Assert.Equal(0, rp1210.ClearCANBusStats());
                Assert.Equal(0, rp1210.GetCANBusLoad(ref load));
                // After a second ClearCANBusStats the load reads 0 again.
                Assert.Equal(0u, load);
            }
        }

        [Fact]
        public void GetConfigReturnsWhatSetConfigStored()
        {
            using (var rp1210 = Connected())
            {
                // DATA_RATE and P1_MIN are set in one call, and NumOfParams gives the number of
                // entries in ConfigPtr, 2 here.
                var set = new SCONFIG_LIST
                {
                    NumOfParams = 2,
                    ConfigPtr = new[]
                    {
                        new SCONFIG { Parameter = (uint)RP1210IoctlConfigs.DATA_RATE, Value = 10417 },
                        new SCONFIG { Parameter = (uint)RP1210IoctlConfigs.P1_MIN, Value = 3 }
                    }
                };
                Assert.Equal(0, rp1210.SetConfig(set));

                // The request carries only the parameter ids, with every value left at 0, so any
                // value read back must come from the library.
                var get = new SCONFIG_LIST
                {
                    NumOfParams = 2,
                    ConfigPtr = set.ConfigPtr.Select(c => new SCONFIG { Parameter = c.Parameter }).ToArray()
                };
                Assert.Equal(0, rp1210.GetConfig(ref get));

                // Values come back in the order the parameters were requested: 10417, then 3.
                Assert.Equal(set.ConfigPtr.Select(c => c.Value), get.ConfigPtr.Select(c => c.Value));
            }
        }

        [Fact]
        public void FastInitReturnsTheKeyBytes()
        {
            using (var rp1210 = Connected())
            {
                const byte address = 0x33;
                // Five bytes are passed in, but the expected array below has four, so FastInit
                // hands back a new array through ref.
                var output = new byte[5];

                Assert.Equal(0, rp1210.FastInit(new byte[] { address }, ref output));

                // The last byte is the bitwise complement of the address byte: 0x33 becomes 0xCC.
                Assert.Equal(new byte[] { 3, 0x08, 0x08, unchecked((byte)~address) }, output);
            }
        }

        /// <summary>
        /// Cdecl, taking and returning an int, which matches the C library's abs.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int AbsDelegate(int value);

        [Fact]
        public void UnmanagedDllLoaderCallsAnExportOfALibrary()
        {
            // Loads the C library by its file name and calls abs through a delegate made from its
            // export.
            using (var loader = new UnmanagedDllLoader("libc.so.6"))
            {
                Assert.True(loader.IsLoaded());
                Assert.Equal(42, loader.GetDelegateForFunction<AbsDelegate>("abs")(-42));
                // An export the library does not have gives a null delegate rather than an
                // exception.
                Assert.Null(loader.GetDelegateForFunction<AbsDelegate>("no_such_export"));

                loader.Unload();
                Assert.False(loader.IsLoaded());
                // After Unload, IsLoaded is false and looking up an export throws
                // InvalidOperationException. Dispose still runs at the end of the using block
                // after this.
                Assert.Throws<InvalidOperationException>(() => loader.GetProcAddress("abs"));
            }
        }
    }
}
