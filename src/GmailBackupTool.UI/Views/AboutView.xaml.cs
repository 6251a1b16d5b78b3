/*
 * Code-behind for the About view that opens the website, help and purchase links. When the website
 * or help link fails to open, it shows an informational message box.
 */
using System.Windows;
using System.Windows.Controls;
using GmailBackupTool.Common.Helpers;
using GmailBackupTool.Core.Licensing;

namespace GmailBackupTool.UI.Views
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }

        private void OpenWebsite_Click(object sender, RoutedEventArgs e)
        {
            if (!AppLinks.OpenWebsite())
                OpenUrlFailed();
        }

        private void OpenHelp_Click(object sender, RoutedEventArgs e)
        {
            if (!AppLinks.OpenHelp())
                OpenUrlFailed();
        }

        private void OpenBuy_Click(object sender, RoutedEventArgs e)
        {
            // The purchase opener's outcome is not checked, so no failure message appears for this
            // link.
            PurchaseLinks.OpenPurchaseWebsite();
        }

        private static void OpenUrlFailed()
        {
            MessageBox.Show(
                "Unable to open the link in your browser.",
                "Open Link",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
