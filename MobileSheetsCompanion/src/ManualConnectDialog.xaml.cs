/*
 * Collects an IPv4 address from four numeric fields. The optional constructor prefills them from a
 * byte array. Pressing period in one of the first three fields moves focus to the next field. OK
 * packs the values into a new four-byte array exposed as IPAddress. Cancel leaves IPAddress unset.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for ManualConnectDialog.xaml
    /// </summary>
    public partial class ManualConnectDialog : Window
    {
        /// <summary>
        /// Assigned only by OK, so it stays null after Cancel.
        /// </summary>
        public byte[] IPAddress { get; private set; }

        public ManualConnectDialog()
        {
            InitializeComponent();
        }

        public ManualConnectDialog(byte[] ipAddr)
        {
            InitializeComponent();

            // Reads indexes 0 to 3, so an array shorter than four elements throws
            // IndexOutOfRangeException.
            ipField1.Value = ipAddr[0];
            ipField2.Value = ipAddr[1];
            ipField3.Value = ipAddr[2];
            ipField4.Value = ipAddr[3];
        }

        private void ipField1_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.OemPeriod) ipField2.Focus();
        }

        private void ipField2_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.OemPeriod) ipField3.Focus();
        }

        private void ipField3_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.OemPeriod) ipField4.Focus();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            byte[] ip = new byte[4];
            // Fields map in order, e.g. 192, 168, 1 and 20 give {192, 168, 1, 20}.
            ip[0] = (byte)ipField1.Value;
            ip[1] = (byte)ipField2.Value;
            ip[2] = (byte)ipField3.Value;
            ip[3] = (byte)ipField4.Value;
            IPAddress = ip;

            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
