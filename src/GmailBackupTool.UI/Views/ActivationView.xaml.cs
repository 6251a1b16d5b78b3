/*
 * Drives the license activation screen. On load it reads any local license and shows either the
 * activated details or the key input with the remaining trial days. Activation, skipping and
 * deactivation each set CommercialModePolicy to match the outcome, and a success or skip is
 * reported to the host through ActivationCompleted or ActivationSkipped. ActivationViewModel holds
 * the key, busy flag, trial state and messages, while this class copies those messages into the
 * text blocks and toggles the panels directly.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GmailBackupTool.Common.Helpers;
using GmailBackupTool.Common.Models;
using GmailBackupTool.Core.Licensing;
using GmailBackupTool.Core.Services;
using GmailBackupTool.UI.ViewModels;

namespace GmailBackupTool.UI.Views
{
    public partial class ActivationView : UserControl
    {
        private readonly ActivationViewModel _vm;
        private readonly LicenseService _licenseService;
        /// <summary>
        /// Guards TextChanged in case it fires during InitializeComponent, before _vm exists; it is
        /// set only after the view model is created.
        /// </summary>
        private bool _isLoaded;

        public event EventHandler? ActivationCompleted;
        public event EventHandler? ActivationSkipped;

        public ActivationView()
        {
            InitializeComponent();

            _vm             = new ActivationViewModel();
            _licenseService = new LicenseService();

            DataContext = _vm;
            _isLoaded   = true;

            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Check for existing local license
            var existingLicense = await _licenseService.LoadLocalLicenseAsync();

            // Only a loaded license that reports itself valid turns commercial mode on; a missing
            // or invalid one falls back to trial mode.
            if (existingLicense != null && existingLicense.IsValid)
            {
                CommercialModePolicy.Configure(true);
                ShowActivatedState(existingLicense);
            }
            else
            {
                CommercialModePolicy.Configure(false);
                ShowInputState();
                // The day count is stored in the view model before TrialMessage and IsTrialExpired
                // are read from it.
                int daysRemaining = _licenseService.TrialDaysRemaining();
                _vm.TrialDaysRemaining = daysRemaining;
                TbTrialMessage.Text    = _vm.TrialMessage;

                if (_vm.IsTrialExpired)
                {
                    // With the trial expired, Skip is disabled and relabelled, leaving activation
                    // or purchase as the ways forward.
                    BtnSkip.IsEnabled = false;
                    BtnSkip.Content   = "Trial Expired";
                }
            }
        }

        // -- Input events ------------------------------------------

        private void TbLicenseKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isLoaded) return;
            _vm.ClearMessages();
            ErrorPanel.Visibility   = Visibility.Collapsed;
            SuccessPanel.Visibility = Visibility.Collapsed;

            // The key is trimmed before it is stored, so a key made only of spaces leaves Activate
            // disabled.
            string text    = (TbLicenseKey.Text ?? string.Empty).Trim();
            _vm.LicenseKey = text;
            BtnActivate.IsEnabled = !string.IsNullOrWhiteSpace(text);
        }

        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            // Ignores a second click while an activation is still in progress; both buttons stay
            // disabled until it finishes.
            if (_vm.IsActivating) return;

            _vm.IsActivating          = true;
            BtnActivate.IsEnabled     = false;
            BtnSkip.IsEnabled         = false;
            LoadingPanel.Visibility   = Visibility.Visible;
            ErrorPanel.Visibility     = Visibility.Collapsed;
            SuccessPanel.Visibility   = Visibility.Collapsed;

            try
            {
                var result = await _licenseService.ActivateAsync(_vm.LicenseKey);

                if (result.IsSuccess)
                {
                    CommercialModePolicy.Configure(true);
                    _vm.ActivatedLicense = result.Value!;
                    _vm.SetSuccess(
                        $"License activated successfully!\n" +
                        $"Welcome, {result.Value!.CustomerEmail}");

                    TbSuccess.Text              = _vm.SuccessMessage;
                    SuccessPanel.Visibility     = Visibility.Visible;
                    ShowActivatedState(result.Value!);

                    // Brief pause so the user sees the success message.
                    await Task.Delay(1500);
                    // ActivationCompleted fires about 1.5 seconds after success, and the loading
                    // panel stays visible until the finally block runs afterwards.
                    ActivationCompleted?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    // A failed result's message goes through the view model into the error panel,
                    // and the key stays in the box for another try.
                    _vm.SetError(result.ErrorMessage);
                    TbError.Text            = _vm.ErrorMessage;
                    ErrorPanel.Visibility   = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                _vm.SetError($"Unexpected error: {ex.Message}");
                TbError.Text            = _vm.ErrorMessage;
                ErrorPanel.Visibility   = Visibility.Visible;
            }
            finally
            {
                // Runs after the success delay and after the ActivationCompleted handlers have
                // returned.
                _vm.IsActivating        = false;
                LoadingPanel.Visibility = Visibility.Collapsed;

                // Re-enable buttons based on current state
                BtnActivate.IsEnabled   = BtnActivate.IsEnabled || _vm.IsKeyEntered;
                // Skip's enabled state is recomputed from the trial state alone, whatever the
                // activation outcome.
                BtnSkip.IsEnabled       = !_vm.IsTrialExpired;
            }
        }

        private void BtnSkip_Click(object sender, RoutedEventArgs e)
        {
            // An expired trial blocks skipping with a warning and leaves commercial mode
            // unchanged.
            if (_vm.IsTrialExpired)
            {
                MessageBox.Show(
                    "Your trial has expired.\n" +
                    "Please purchase a license to continue using Gmail Backup Tool.",
                    "Trial Expired",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            CommercialModePolicy.Configure(false);
            ActivationSkipped?.Invoke(this, EventArgs.Empty);
        }

        // -- Buy Now -----------------------------------------------

        private void BtnBuyNow_Click(object sender, RoutedEventArgs e)
        {
            PurchaseLinks.OpenPurchaseWebsite();
        }

        // -- Deactivate (if already activated) ---------------------

        private async void BtnDeactivate_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(
                "Are you sure you want to deactivate this license?\n" +
                "You can reactivate on another machine after deactivation.",
                "Deactivate License",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            // Runs only after a Yes answer. On failure, the license panels and commercial mode are
            // left as they were.
            var result = await _licenseService.DeactivateAsync();

            if (result.IsSuccess)
            {
                CommercialModePolicy.Configure(false);
                _vm.ActivatedLicense = null;
                // ShowInputState empties the key box, which fires TextChanged and clears the
                // stored key and messages.
                ShowInputState();
                MessageBox.Show(
                    "License deactivated successfully.\n" +
                    "You can now activate on another machine.",
                    "Deactivated",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(
                    $"Deactivation failed:\n{result.ErrorMessage}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        // -- State helpers -----------------------------------------

        private void ShowActivatedState(LicenseInfo license)
        {
            // Fills in the license details and swaps the input panel for the activated and
            // deactivate panels. Skip becomes an enabled Continue button.
            TbActivatedEmail.Text   = "Licensed to: " + license.CustomerEmail;
            TbActivatedPlan.Text    = "Plan: "        + license.PlanDisplay;
            TbActivatedExpiry.Text  = license.ExpiryDisplay;

            ActivatedPanel.Visibility  = Visibility.Visible;
            DeactivatePanel.Visibility = Visibility.Visible;
            InputPanel.Visibility      = Visibility.Collapsed;

            TbTrialMessage.Text     = "? Full version activated";
            BtnSkip.Content         = "Continue";
            BtnSkip.IsEnabled       = true;
        }

        private void ShowInputState()
        {
            ActivatedPanel.Visibility  = Visibility.Collapsed;
            DeactivatePanel.Visibility = Visibility.Collapsed;
            InputPanel.Visibility      = Visibility.Visible;

            TbLicenseKey.Text          = string.Empty;
            BtnActivate.IsEnabled      = false;
        }
    }
}
