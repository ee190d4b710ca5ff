using System.Windows.Forms;

namespace Pelroria.Windows.Forms
{
    /// <summary>
    /// The diagnostics window that DeviceFinder writes its search log to. It registers itself with
    /// the Mediator as "FormDiagnostics" while it is open.
    /// </summary>
    public class FormDiagnostics : Form
    {
        private readonly TextBox _textDiagnostics;

        public FormDiagnostics()
        {
            _textDiagnostics = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Both,
                Dock = DockStyle.Fill
            };
            Controls.Add(_textDiagnostics);
            Text = "Diagnostics";
            Mediator.Add("FormDiagnostics", this);
        }

        /// <summary>
        /// Appends the text. DeviceFinder calls this from its search thread, so the call is passed
        /// on to the UI thread.
        /// </summary>
        public void WriteDiag(string msg)
        {
            if (InvokeRequired)
            {
                Invoke(new WriteDiagHandler(WriteDiag), msg);
                return;
            }
            _textDiagnostics.AppendText(msg);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Mediator.Remove("FormDiagnostics");
            base.OnFormClosed(e);
        }
    }
}
