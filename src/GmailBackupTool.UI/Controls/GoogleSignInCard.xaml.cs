/*
 * Card control that runs Google OAuth sign-in and sign-out for one account and switches its panels
 * between the sign-in, busy, error and connected states. _connectedEmail is the single source of
 * the connected state: ShowConnected sets it and ShowSignIn clears it. Each sign-in run owns a
 * CancellationTokenSource that the Cancel button triggers. Success is reported to the host through
 * AccountConnected, and sign-out raises AccountDisconnected after the token is revoked.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GmailBackupTool.Common.Models;
using GmailBackupTool.OAuth;

namespace GmailBackupTool.UI.Controls
{
    public partial class GoogleSignInCard : UserControl
    {
        private readonly GoogleOAuthService _oauthService;
        /// <summary>
        /// Replaced on each sign-in run; the Cancel button cancels whichever run is current.
        /// </summary>
        private CancellationTokenSource? _authCts;
        private string? _connectedEmail;

        public event Action<string>? AccountConnected;
        public event Action? AccountDisconnected;

        public GoogleSignInCard()
        {
            InitializeComponent();
            _oauthService = new GoogleOAuthService();
        }

        /// <summary>Restore the connected UI from a previously stored token.</summary>
        public void RestoreSession(string? email)
        {
            // Shows the connected state only when the OAuth service still holds a token for that
            // email; otherwise the card is left as it is.
            if (string.IsNullOrWhiteSpace(email)) return;
            if (!_oauthService.HasStoredToken(email)) return;
            ShowConnected(email);
        }
        public string? ConnectedEmail => _connectedEmail;
        public bool IsConnected => !string.IsNullOrEmpty(_connectedEmail);
        /// <summary>
        /// Set by each sign-in run so the host can tell a user cancel from a failure after
        /// StartSignInAsync returns.
        /// </summary>
        public bool LastSignInWasCancelled { get; private set; }

        public void PrepareForAdditionalAccount()
        {
            HideError();
            ShowSignIn();
        }

        public async Task StartSignInAsync()
        {
            // ShowSignIn clears the connected email first, so a new sign-in replaces the displayed
            // account without raising AccountDisconnected.
            if (IsConnected)
                ShowSignIn();
            await RunSignInAsync();
        }

        private async void BtnSignIn_Click(object sender, RoutedEventArgs e) => await RunSignInAsync();

        private async Task RunSignInAsync()
        {
            LastSignInWasCancelled = false;
            HideError();
            ShowBusy("Waiting for browser sign-in…");

            // The previous run's source is disposed before a new one is created, so only the
            // latest run can be cancelled.
            _authCts?.Dispose();
            _authCts = new CancellationTokenSource();

            var result = await _oauthService.AuthorizeAsync(_authCts.Token);

            await Dispatcher.InvokeAsync(() =>
            {
                HideCancelButton();

                if (result.IsSuccess)
                {
                    HideError();
                    ShowConnected(result.Value!.Email);
                    AccountConnected?.Invoke(result.Value!.Email);
                }
                else
                {
                    // Any message containing cancel, ignoring case, counts as a user cancel. For
                    // example, the embedded browser's "Sign-in was cancelled." sets this flag and
                    // no error is shown. Messages mentioning webview or fallback are also kept out
                    // of the error panel.
                    LastSignInWasCancelled = IsCancellationMessage(result.ErrorMessage);
                    ShowSignIn();
                    if (!LastSignInWasCancelled && !IsWebView2FallbackMessage(result.ErrorMessage))
                        ShowError(result.ErrorMessage);
                }
            });
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            _authCts?.Cancel();
        }

        private async void BtnSignOut_Click(object sender, RoutedEventArgs e)
        {
            // Stays disabled until ShowConnected re-enables it, which blocks a second revoke while
            // one is running.
            BtnSignOut.IsEnabled = false;
            string? emailToRevoke = _connectedEmail;
            // ConfigureAwait(false) lets the continuation run off the UI thread, so the UI update
            // below is marshalled back through the dispatcher.
            await _oauthService.RevokeAsync(emailToRevoke).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                ShowSignIn();
                AccountDisconnected?.Invoke();
            });
        }

        // -- UI state helpers --------------------------------------

        private void ShowSignIn()
        {
            // Clearing the email here makes IsConnected false whenever the sign-in panel is shown.
            _connectedEmail = null;
            PanelSignIn.Visibility  = Visibility.Visible;
            PanelConnected.Visibility = Visibility.Collapsed;
            BtnSignIn.IsEnabled     = true;
            PanelBusy.Visibility    = Visibility.Collapsed;
            HideCancelButton();
        }

        private void ShowBusy(string message)
        {
            BtnSignIn.IsEnabled     = false;
            PanelBusy.Visibility    = Visibility.Visible;
            TxtBusy.Text            = message;
            PanelError.Visibility   = Visibility.Collapsed;
            BtnCancel.Visibility    = Visibility.Visible;
            BtnCancel.IsEnabled     = true;
        }

        private void HideCancelButton()
        {
            BtnCancel.Visibility = Visibility.Collapsed;
        }

        private void ShowConnected(string email)
        {
            _connectedEmail              = email;
            TxtConnectedEmail.Text       = email;
            PanelSignIn.Visibility       = Visibility.Collapsed;
            PanelConnected.Visibility    = Visibility.Visible;
            BtnSignOut.IsEnabled         = true;
        }

        private void ShowError(string message)
        {
            TxtError.Text             = message;
            PanelError.Visibility     = Visibility.Visible;
            PanelBusy.Visibility      = Visibility.Collapsed;
        }

        private void HideError()
        {
            PanelError.Visibility = Visibility.Collapsed;
        }

        private static bool IsCancellationMessage(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;
            return message.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>WebView2 unavailable — fallback browser is normal, not an error.</summary>
        private static bool IsWebView2FallbackMessage(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;
            return message.IndexOf("webview", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("fallback", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
