/*
 * Shows a dialog that displays this machine's hardware ID and the state of the license in force,
 * takes a pasted key and hands it to LicenseService for activation. The constructor builds the
 * whole layout in code and ends by rendering the current status. Activation reads the device count
 * through a caller-supplied delegate. When the service then reports the device limit exceeded, it
 * runs the caller's enforcement action and revalidates before deciding whether to close. Activated
 * becomes true only on the path that closes after a valid activation.
 */
namespace Rennetor.Server
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using Rennetor.Server.Services;
    using Rennetor.Shared.Licensing;

    /// <summary>License key activation/renewal dialog. <c>blocking</c> mode presents the license as required
    /// and offers Exit instead of Close.</summary>
    public class LicenseWindow : Window
    {
        private readonly LicenseService _license;
        /// <summary>
        /// Called at each use rather than cached, so activation, revalidation and the device-limit
        /// message all see the count as it is at that moment.
        /// </summary>
        private readonly Func<int> _getDeviceCount;
        /// <summary>
        /// Invoked only when the service status is DeviceLimitExceeded after an activation attempt;
        /// the window revalidates straight after it so Status reflects the count the action leaves.
        /// </summary>
        private readonly Action      _enforceDeviceLimit;
        private readonly TextBox     _keyBox;
        private readonly TextBlock   _statusText;
        private readonly Button      _activateBtn;
        /// <summary>
        /// Changes only the heading and the dismiss button's label; dismissing behaves the same
        /// either way.
        /// </summary>
        private readonly bool        _blocking;

        /// <summary>True when the user successfully activated a license.</summary>
        public bool Activated { get; private set; }

        public LicenseWindow(LicenseService license, Func<int> getDeviceCount, Action enforceDeviceLimit, bool blocking = true)
        {
            _license        = license;
            _getDeviceCount = getDeviceCount;
            _enforceDeviceLimit = enforceDeviceLimit;
            _blocking       = blocking;

            Title                 = "Rennetor Server — License";
            Width                 = 480;
            SizeToContent         = SizeToContent.Height;
            ResizeMode            = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background            = new SolidColorBrush(Color.FromRgb(22, 20, 42));
            BorderBrush           = new SolidColorBrush(Color.FromRgb(42, 39, 72));
            BorderThickness       = new Thickness(1);
            ShowInTaskbar         = false;
            // Kept above other windows and out of the taskbar.
            Topmost               = true;

            var stack = new StackPanel { Margin = new Thickness(28) };

            stack.Children.Add(new TextBlock
            {
                Text         = _blocking ? "License Required" : "License",
                Foreground   = new SolidColorBrush(Color.FromRgb(124, 92, 255)),
                FontSize     = 18,
                FontWeight   = FontWeights.Bold,
                Margin       = new Thickness(0, 0, 0, 12),
            });

            // Starts empty; RefreshStatusText fills it at the end of the constructor, and each
            // activation attempt rewrites it.
            _statusText = new TextBlock
            {
                Text         = "",
                TextWrapping = TextWrapping.Wrap,
                Foreground   = Brushes.White,
                FontSize     = 13,
                Margin       = new Thickness(0, 0, 0, 16),
            };
            stack.Children.Add(_statusText);

            stack.Children.Add(new TextBlock
            {
                Text       = "Hardware ID (provide this when purchasing a license):",
                Foreground = Brushes.White,
                FontSize   = 12,
                Margin     = new Thickness(0, 0, 0, 4),
            });

            var hwidRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
            // Read-only so the ID can be selected but not edited; the Copy button reads HardwareId
            // from the service again rather than from this box.
            var hwidBox = new TextBox
            {
                Text            = _license.HardwareId,
                IsReadOnly      = true,
                Width           = 310,
                Background      = new SolidColorBrush(Color.FromRgb(15, 14, 26)),
                Foreground      = Brushes.White,
                BorderBrush     = new SolidColorBrush(Color.FromRgb(42, 36, 56)),
                Padding         = new Thickness(8, 6, 8, 6),
                FontSize        = 13,
                FontFamily      = new FontFamily("Consolas"),
            };
            var copyBtn = DarkDialog.Btn("Copy", "#2A2748", "White", false, false);
            copyBtn.Margin = new Thickness(8, 0, 0, 0);
            copyBtn.Click += (_, _) => Clipboard.SetText(_license.HardwareId);
            hwidRow.Children.Add(hwidBox);
            hwidRow.Children.Add(copyBtn);
            stack.Children.Add(hwidRow);

            stack.Children.Add(new TextBlock
            {
                Text       = "License Key:",
                Foreground = Brushes.White,
                FontSize   = 12,
                Margin     = new Thickness(0, 0, 0, 4),
            });

            // Accepts returns and wraps so a key pasted across several lines fits; ActivateAsync
            // trims only the ends, so inner line breaks reach the service as they are.
            _keyBox = new TextBox
            {
                AcceptsReturn            = true,
                TextWrapping             = TextWrapping.Wrap,
                Height                   = 90,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background               = new SolidColorBrush(Color.FromRgb(15, 14, 26)),
                Foreground               = Brushes.White,
                BorderBrush              = new SolidColorBrush(Color.FromRgb(42, 36, 56)),
                Padding                  = new Thickness(8, 6, 8, 6),
                FontSize                 = 12,
                FontFamily               = new FontFamily("Consolas"),
                Margin                   = new Thickness(0, 0, 0, 16),
            };
            stack.Children.Add(_keyBox);

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var buyBtn = DarkDialog.Btn("Buy License", "#2A2748", "#7C5CFF", false, false);
            buyBtn.Click += (_, _) =>
            {
                // Shell execution hands the address to the system's default handler; any failure
                // to launch is ignored and the dialog stays open.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://shop.example/license.php") { UseShellExecute = true }); }
                catch { }
            };
            _activateBtn = DarkDialog.Btn("Activate", "#7C5CFF", "White", true, false);
            _activateBtn.Margin = new Thickness(8, 0, 0, 0);
            // ActivateAsync disables this button while the service validates, so a second click
            // can't start another attempt meanwhile.
            _activateBtn.Click += async (_, _) => await ActivateAsync();
            var exitBtn = DarkDialog.Btn(_blocking ? "Exit" : "Close", "#2A2748", "White", false, true);
            exitBtn.Margin = new Thickness(8, 0, 0, 0);
            exitBtn.Click += (_, _) =>
            {
                // Reports that no activation took place when the user dismisses the dialog.
                Activated = false;
                Close();
            };
            btnRow.Children.Add(buyBtn);
            btnRow.Children.Add(_activateBtn);
            btnRow.Children.Add(exitBtn);
            stack.Children.Add(btnRow);

            Content = stack;
            // Shows the license already in force before any key is entered.
            RefreshStatusText();
        }

        private async System.Threading.Tasks.Task ActivateAsync()
        {
            var key = _keyBox.Text.Trim();
            // Trimming first means a box holding only spaces or line breaks counts as empty and
            // never reaches the service.
            if (string.IsNullOrWhiteSpace(key))
            {
                _statusText.Text = "Paste a license key first.";
                return;
            }

            _activateBtn.IsEnabled = false;
            _statusText.Text = "Validating…";
            // The device count is read at call time and passed with the key; outcome describes
            // this key, while _license.Status describes the license now in force, which the later
            // checks use.
            var outcome = await _license.ActivateAsync(key, _getDeviceCount());
            // A refused key leaves the licence in force; the dialog shows why the key was refused.
            bool accepted = outcome == LicenseStatus.Valid || outcome == LicenseStatus.DeviceLimitExceeded;

            // Tests the service's status rather than outcome, so an accepted key that is over the
            // limit triggers the caller's action, and revalidation then updates Status against the
            // count that action leaves.
            if (_license.Status == LicenseStatus.DeviceLimitExceeded)
            {
                _enforceDeviceLimit();
                await _license.ValidateAsync(_getDeviceCount(), false);
            }

            _activateBtn.IsEnabled = true;
            // For an accepted key, null makes the text follow the service's current status; for a
            // refused key the refusal reason is shown. Example: outcome Revoked shows "This
            // license has been revoked. Contact support." while the earlier licence stays in
            // force.
            RefreshStatusText(accepted ? null : outcome);

            // Closes only when the key was accepted and, after any enforcement and revalidation,
            // Status is Valid; if the limit is still exceeded the dialog stays open with the
            // device-limit message.
            if (accepted && _license.Status == LicenseStatus.Valid)
            {
                Activated = true;
                Close();
            }
        }

        private void RefreshStatusText(LicenseStatus? refused = null)
        {
            // CurrentLicense may be null for states that have details, so those branches fall back
            // to a generic sentence. A refused key is shown without the licence in force's details.
            var license = refused == null ? _license.CurrentLicense : null;
            // A status with no case gives an empty message. Example: refused = Expired sets
            // license to null, so the generic "Your license has expired." is shown instead of a
            // date.
            _statusText.Text = (refused ?? _license.Status) switch
            {
                LicenseStatus.Valid               => license != null ? $"Licensed to {license.CustomerName}, valid until {license.ExpiresAtUtc:yyyy-MM-dd}. Enter a new key below to renew or replace this license." : "License is active.",
                LicenseStatus.Missing             => "No license activated. Enter a license key below to activate.",
                LicenseStatus.BadSignature        => "The provided license key is invalid or corrupted.",
                LicenseStatus.HardwareMismatch    => "This license was issued for different hardware. Contact support for a license bound to this machine.",
                LicenseStatus.Expired             => license != null ? $"Your license expired on {license.ExpiresAtUtc:yyyy-MM-dd}. Please renew." : "Your license has expired.",
                LicenseStatus.ClockRollback       => "The system clock does not match network time. Correct the system clock and try again.",
                LicenseStatus.DeviceLimitExceeded => license != null ? $"This license allows up to {license.MaxDevices} device(s), but {_getDeviceCount()} are configured. Remove devices or upgrade your license." : "Device limit exceeded.",
                LicenseStatus.Revoked             => "This license has been revoked. Contact support.",
                LicenseStatus.ActivationRequiresInternet => "First-time activation requires an internet connection. Connect to the internet and try again.",
                _                                 => "",
            };
        }
    }
}
