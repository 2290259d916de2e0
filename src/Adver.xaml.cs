using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace SilverlightApplication24
{
    // The window that shows the vendor's advertisement
    public partial class Adver : ChildWindow
    {
        // While true the window cannot be closed
        public bool _bForeverNotClose;

        // Creates the window
        public Adver()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (_bForeverNotClose)
                e.Cancel = true;
            base.OnClosing(e);
        }
    }
}
