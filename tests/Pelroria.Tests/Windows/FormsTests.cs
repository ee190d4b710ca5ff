/*
 * Checks two Windows Forms pieces. The first is a diagnostics window, registered with Mediator
 * only while it is shown, that receives hex-formatted trace text sent from a worker thread. The
 * second is DeviceListView's default selection options and how it fills the last column on
 * WM_SIZE.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Pelroria;
using Pelroria.Windows.Forms;
using Xunit;

namespace Pelroria.Tests.Windows
{
    public class FormsTests
    {
        [Fact]
        public void TraceBytesFromAnotherThreadReachesTheRegisteredDiagnosticsWindow()
        {
            var data = new byte[] { 0x00, 0x3C, 0xF7, 0x0A };
            const string header = "Rx (0004): ";
            using (var form = new FormDiagnostics())
            {
                form.Show();
                Assert.Same(form, Mediator.GetForm("FormDiagnostics"));

                var finder = new DeviceFinder(0, new FavoritesManager("unused.ini"));
                var thread = new Thread(() => finder.TraceBytes(data, header));
                thread.Start();
                // Joining in 10 ms steps while calling DoEvents keeps the UI thread pumping
                // messages, so a trace marshalled to the form's thread is not stuck behind a
                // blocked Join.
                while (!thread.Join(10))
                {
                    Application.DoEvents();
                }

                // For these bytes the expected text is "Rx (0004): 00 3C F7 0A".
                var expected = header + string.Join(" ", data.Select(b => b.ToString("X2")));
                Assert.Contains(expected, form.Controls[0].Text);
                form.Close();
            }
            Assert.Null(Mediator.GetForm("FormDiagnostics"));
        }

        private class ResizableDeviceListView : DeviceListView
        {
            public void SendSizeMessage()
            {
                // WndProc is protected, so the subclass feeds it a WM_SIZE message directly.
                const int wmSize = 5;
                var message = Message.Create(Handle, wmSize, IntPtr.Zero, IntPtr.Zero);
                WndProc(ref message);
            }
        }

        [Fact]
        public void DeviceListViewKeepsTheSelectionVisibleAndFillsTheLastColumnOnResize()
        {
            using (var form = new Form())
            using (var list = new ResizableDeviceListView { View = View.Details, Width = 400 })
            {
                Assert.True(list.FullRowSelect);
                Assert.False(list.HideSelection);

                list.Columns.Add("Name", 120);
                list.Columns.Add("Status", 50);
                form.Controls.Add(list);
                form.Show();

                list.SendSizeMessage();

                // Status takes the client width left after Name's 120, e.g. 276 when the client
                // area is 396 wide.
                Assert.Equal(list.ClientSize.Width - 120, list.Columns[1].Width);
            }
        }
    }
}
