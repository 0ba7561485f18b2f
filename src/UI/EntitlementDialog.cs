/*
 * Builds modal WPF dialogs that report an entitlement state (an active trial, an overdue payment,
 * an expired or cancelled license, no access, use on another device, revocation, or a pending
 * check) and return the action the user picked. Each static Show method passes a title, heading,
 * message, fallback choice and button specs to the private constructor. The constructor lays out
 * the window and wires each button to record its choice and close. The method then blocks on
 * ShowDialog and reads back _choice, which holds the clicked button's choice or, if the window
 * closed another way, the fallback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    internal sealed class EntitlementDialog : Window
    {
        /// <summary>
        /// Starts as the close choice passed to the constructor and is overwritten only by a button
        /// click, so closing through the title bar returns that fallback.
        /// </summary>
        private EntitlementDialogChoice _choice;

        /// <summary>
        /// Buttons appear left to right in the order given, aligned to the right edge; an empty
        /// list gives a window with no buttons, which can only be left by closing it.
        /// </summary>
        private EntitlementDialog(
            string title,
            string heading,
            string message,
            EntitlementDialogChoice closeChoice,
            params (string Label, EntitlementDialogChoice Choice, bool IsPrimary)[] buttons)
        {
            Title = title;
            Width = 470;
            // Width is fixed at 470 while height follows the content, so a longer message makes
            // the window taller rather than wider.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(245, 245, 245));
            _choice = closeChoice;

            var root = new StackPanel { Margin = new Thickness(28) };
            root.Children.Add(new TextBlock
            {
                Text = heading,
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(26, 26, 26)),
                Margin = new Thickness(0, 0, 0, 12)
            });
            root.Children.Add(new TextBlock
            {
                Text = message,
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(72, 72, 72)),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20,
                Margin = new Thickness(0, 0, 0, 24)
            });

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            foreach (var button in buttons)
            {
                // IsDefault on the primary button makes Enter trigger it; primary buttons are blue
                // with white text, and the others are light grey with black text.
                var item = new Button
                {
                    Content = button.Label,
                    MinWidth = 105,
                    Height = 36,
                    Margin = new Thickness(8, 0, 0, 0),
                    Padding = new Thickness(12, 0, 12, 0),
                    IsDefault = button.IsPrimary,
                    Background = button.IsPrimary
                        ? new SolidColorBrush(Color.FromRgb(0, 102, 204))
                        : new SolidColorBrush(Color.FromRgb(232, 232, 232)),
                    Foreground = button.IsPrimary ? Brushes.White : Brushes.Black
                };
                var choice = button.Choice;
                // The handler captures this iteration's choice, so each button reports its own
                // value.
                item.Click += (_, __) =>
                {
                    // Setting DialogResult makes ShowDialog return true for any button press, but
                    // callers here read _choice rather than that result.
                    _choice = choice;
                    DialogResult = true;
                    Close();
                };
                actions.Children.Add(item);
            }
            root.Children.Add(actions);

            Content = root;
        }

        internal static EntitlementDialogChoice ShowTrialActive(Entitlement? entitlement)
        {
            // A null entitlement yields 0 days, which selects the message without a count; with 1
            // day left the text reads "ends in 1 day", and with 3 it reads "ends in 3 days".
            var days = entitlement?.GetTrialDaysRemaining(DateTime.UtcNow) ?? 0;
            var message = days > 0
                ? $"Your trial ends in {days} day{(days == 1 ? "" : "s")}. You can use every Bririto feature during this period."
                : "Your trial is active. You can use every Bririto feature during this period.";
            // Closing the trial dialog without pressing a button counts as Continue, unlike every
            // other dialog here, which falls back to Cancel.
            var dialog = new EntitlementDialog(
                "Bririto Trial",
                "Your Bririto trial is active",
                message,
                EntitlementDialogChoice.Continue,
                ("Buy License", EntitlementDialogChoice.Buy, true),
                ("Continue", EntitlementDialogChoice.Continue, false));
            // ShowDialog blocks until the window closes, so _choice is final when it is read on
            // the next line.
            dialog.ShowDialog();
            return dialog._choice;
        }

        internal static EntitlementDialogChoice ShowPaymentPastDue()
        {
            var dialog = new EntitlementDialog(
                "Bririto Payment Required",
                "Your payment is overdue",
                "Please update your payment method on the Bririto website to continue using Bririto.",
                EntitlementDialogChoice.Cancel,
                ("Update Payment", EntitlementDialogChoice.UpdatePayment, true),
                ("Continue Without Bririto", EntitlementDialogChoice.Cancel, false));
            dialog.ShowDialog();
            return dialog._choice;
        }

        internal static EntitlementDialogChoice ShowExpiredOrCancelled(Entitlement? entitlement)
        {
            // Comparing with true means a null entitlement, or one that is not cancelled, gets the
            // expired heading.
            var heading = entitlement?.IsCancelled == true
                ? "Your subscription was cancelled"
                : "Your Bririto license has expired";
            var dialog = new EntitlementDialog(
                "Bririto Expired",
                heading,
                "Buy a new license to continue using Bririto's advanced charting features.",
                EntitlementDialogChoice.Cancel,
                ("Buy License", EntitlementDialogChoice.Buy, true),
                ("Continue Without Bririto", EntitlementDialogChoice.Cancel, false));
            dialog.ShowDialog();
            return dialog._choice;
        }

        /// <summary>
        /// Offers the same buttons as the expired dialog but takes no entitlement, so its text
        /// never varies.
        /// </summary>
        internal static EntitlementDialogChoice ShowAccessUnavailable()
        {
            var dialog = new EntitlementDialog(
                "Bririto Activation Required",
                "Bririto is not active on this account",
                "A valid Bririto trial or licence is required to use Bririto features. If you believe this is a mistake, contact support@vendor.example.",
                EntitlementDialogChoice.Cancel,
                ("Buy License", EntitlementDialogChoice.Buy, true),
                ("Continue Without Bririto", EntitlementDialogChoice.Cancel, false));
            dialog.ShowDialog();
            return dialog._choice;
        }

        internal static EntitlementDialogChoice ShowActiveOnAnotherDevice()
        {
            var dialog = new EntitlementDialog(
                "Bririto In Use Elsewhere",
                "Bririto is now active on another computer",
                "Your Bririto account can be used on one computer at a time. You have been signed out here. Sign in again to move Bririto back to this computer.",
                EntitlementDialogChoice.Cancel,
                ("Sign In Again", EntitlementDialogChoice.SignInAgain, true),
                ("Continue Without Bririto", EntitlementDialogChoice.Cancel, false));
            dialog.ShowDialog();
            return dialog._choice;
        }

        /// <summary>
        /// Revocation offers Contact Support as the primary action instead of Buy.
        /// </summary>
        internal static EntitlementDialogChoice ShowRevoked()
        {
            var dialog = new EntitlementDialog(
                "Bririto Revoked",
                "Your Bririto license is no longer valid",
                "If you believe this is an error, please contact support@vendor.example.",
                EntitlementDialogChoice.Cancel,
                ("Contact Support", EntitlementDialogChoice.ContactSupport, true),
                ("Continue Without Bririto", EntitlementDialogChoice.Cancel, false));
            dialog.ShowDialog();
            return dialog._choice;
        }

        internal static EntitlementDialogChoice ShowAndReturnChoice()
        {
            // No buttons are passed, so no click can change _choice, and the method returns Cancel
            // once the window is closed.
            var dialog = new EntitlementDialog(
                "Bririto",
                "Checking your account status",
                "Please wait while Bririto verifies your license.",
                EntitlementDialogChoice.Cancel);
            dialog.ShowDialog();
            return dialog._choice;
        }
    }
}
