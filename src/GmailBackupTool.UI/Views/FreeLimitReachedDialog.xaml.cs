/*
 * Says the free version stopped this account after the policy's email limit and that earlier
 * emails were kept; Buy opens the purchase website and closes the dialog.
 */
using System.Windows;
using GmailBackupTool.Core.Licensing;

namespace GmailBackupTool.UI.Views
{
    public partial class FreeLimitReachedDialog : Window
    {
        public FreeLimitReachedDialog()
        {
            InitializeComponent();
            TbMessage.Text =
                $"The free version stopped after {CommercialModePolicy.FreeEmailLimit} emails for this account. " +
                "The emails backed up so far have been saved.\n\n" + PurchaseLinks.PurchasePrompt;
        }

        private void Buy_Click(object sender, RoutedEventArgs e)
        {
            PurchaseLinks.OpenPurchaseWebsite();
            Close();
        }
    }
}
