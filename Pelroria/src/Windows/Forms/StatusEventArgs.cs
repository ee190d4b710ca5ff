/*
 * Event data for a status update: a message, an icon index, and whether to show a progress bar and
 * in what style.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Pelroria.Windows.Forms
{
    [ComVisibleAttribute(false)]
    public class StatusEventArgs : EventArgs
    {
        public StatusEventArgs(string status, int icon, bool showProgress, ProgressBarStyle progressStyle)
        {
            Status = status;
            IconIndex = icon;
            ShowProgress = showProgress;
            ProgressStyle = progressStyle;
        }

        /// <summary>
        /// Public fields, so handlers can read or change them directly.
        /// </summary>
        public string Status;
        public bool ShowProgress;
        public ProgressBarStyle ProgressStyle;
        public int IconIndex;
    }
}
