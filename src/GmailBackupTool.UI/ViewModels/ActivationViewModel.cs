/*
 * Holds the activation page's bindable state: the entered key, a busy flag, error and success
 * messages, the activated license and the trial day count. Setters raise PropertyChanged for the
 * computed properties that depend on them, so the view's enabled states and message panels
 * refresh. SetError and SetSuccess each clear the other message so only one shows.
 */
using System.Runtime.CompilerServices;
using GmailBackupTool.Common.Models;

namespace GmailBackupTool.UI.ViewModels
{
    /// <summary>
    /// ViewModel for the activation page.
    /// </summary>
    public class ActivationViewModel : BaseViewModel
    {
        private string _licenseKey = string.Empty;
        private bool _isActivating;
        private string _errorMessage = string.Empty;
        private string _successMessage = string.Empty;
        private LicenseInfo _activatedLicense;
        /// <summary>
        /// Starts at 14 until a caller sets the real count.
        /// </summary>
        private int _trialDaysRemaining = 14;

        public string LicenseKey
        {
            get => _licenseKey;
            set
            {
                // Typing a new key also clears any earlier error or success message.
                if (SetProperty(ref _licenseKey, value))
                {
                    OnPropertyChanged(nameof(IsKeyEntered));
                    ClearMessages();
                }
            }
        }

        public bool IsKeyEntered => !string.IsNullOrWhiteSpace(_licenseKey);

        public bool IsActivating
        {
            get => _isActivating;
            set
            {
                // Activate and Skip are both disabled while activation runs.
                if (SetProperty(ref _isActivating, value))
                {
                    OnPropertyChanged(nameof(CanActivate));
                    OnPropertyChanged(nameof(CanSkip));
                }
            }
        }

        public bool CanActivate => IsKeyEntered && !_isActivating;
        public bool CanSkip => !_isActivating;

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                if (SetProperty(ref _errorMessage, value))
                    OnPropertyChanged(nameof(HasError));
            }
        }

        public bool HasError => !string.IsNullOrWhiteSpace(_errorMessage);

        public string SuccessMessage
        {
            get => _successMessage;
            set
            {
                if (SetProperty(ref _successMessage, value))
                    OnPropertyChanged(nameof(HasSuccess));
            }
        }

        public bool HasSuccess => !string.IsNullOrWhiteSpace(_successMessage);

        public LicenseInfo ActivatedLicense
        {
            get => _activatedLicense;
            set
            {
                if (SetProperty(ref _activatedLicense, value))
                    OnPropertyChanged(nameof(IsActivated));
            }
        }

        /// <summary>
        /// A null license counts as not activated; only a license whose IsValid is true counts.
        /// </summary>
        public bool IsActivated => _activatedLicense?.IsValid == true;

        /// <summary>Number of trial days remaining (0-14).</summary>
        public int TrialDaysRemaining
        {
            get => _trialDaysRemaining;
            set
            {
                // Example: 3 gives "You have 3 trial days remaining.", while 0 or a negative count
                // gives the expired text, because TrialMessage tests for greater than 0.
                if (SetProperty(ref _trialDaysRemaining, value))
                    OnPropertyChanged(nameof(TrialMessage));
            }
        }

        /// <summary>Formatted trial message for display.</summary>
        public string TrialMessage => _trialDaysRemaining > 0
            ? $"You have {_trialDaysRemaining} trial days remaining."
            : "Your trial has expired. Please activate to continue.";

        /// <summary>True if trial has expired (0 days remaining).</summary>
        public bool IsTrialExpired => _trialDaysRemaining <= 0;

        // ── Clear helpers ────────────────────────────

        public void ClearMessages()
        {
            ErrorMessage   = string.Empty;
            SuccessMessage = string.Empty;
        }

        public void SetError(string message)
        {
            // Success is cleared before the error is set so the page does not show both. A null or
            // blank message leaves HasError false.
            SuccessMessage = string.Empty;
            ErrorMessage   = message;
        }

        public void SetSuccess(string message)
        {
            // Mirrors SetError: the error is cleared first, then the success text is set.
            ErrorMessage   = string.Empty;
            SuccessMessage = message;
        }
    }
}
