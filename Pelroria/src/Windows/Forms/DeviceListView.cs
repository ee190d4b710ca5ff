using System.Windows.Forms;

namespace Pelroria.Windows.Forms
{
    public class DeviceListView : System.Windows.Forms.ListView
    {
        public DeviceListView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            // It's essential to enable this flag. Otherwise no row selection will be visible when the control lost focus
            this.FullRowSelect = true;
            // This flag is optional. Just set it to false for keep selected item highlighted.
            this.HideSelection = false;
        
        }
        private const int WM_PAINT = 15;
        private const int WM_SIZE = 5;

        protected override void WndProc(ref Message message)
        {            
            // This runs only in Details view with at least one column. The width is set before the
            // base handler processes the resize.
            if (message.Msg == WM_SIZE && this.View == System.Windows.Forms.View.Details && this.Columns.Count > 0)
            {
                // Auto resize the last column when the control is resized
                this.Columns[this.Columns.Count - 1].Width = -2;
            }
            base.WndProc(ref message);
        }
    }
}
