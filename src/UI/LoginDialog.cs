/*
 * Builds a sign-in form in code: an email box, a password box, a collapsed error line, and a
 * right-aligned row holding Sign In and Cancel. Clicking Sign In runs SignInAsync. It checks both
 * fields, locks the form through SetBusy, and awaits the login call. On failure it reports the
 * error through ShowError; on success it stores the session and sets DialogResult. Callers read
 * Session and UserEmail after ShowDialog returns true. Caption and ActionButton build the repeated
 * labels and buttons with shared styling.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// Modal sign-in built in code, in the licensing prompt's style. It signs in through the
    /// sign-in service and keeps the session for the next start; ShowDialog returns true with
    /// <see cref="Session"/> set, or false when the user cancels.
    /// </summary>
    internal sealed class LoginDialog : Window
    {
        private readonly TextBox _email;
        private readonly PasswordBox _password;
        private readonly TextBlock _error;
        private readonly Button _signIn;

        /// <summary>
        /// Stays null until a sign-in succeeds, and is set just before DialogResult, so it is only
        /// meaningful when ShowDialog returned true.
        /// </summary>
        public AuthSession Session { get; private set; }

        /// <summary>
        /// The email the returned session reports, or the trimmed typed text when the session has
        /// none.
        /// </summary>
        public string UserEmail { get; private set; }

        public LoginDialog()
        {
            Title = "Bririto Sign In";
            Width = 470;
            // Width is fixed and height follows the content, so the window grows when the error
            // line appears instead of clipping it.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(245, 245, 245));

            var root = new StackPanel { Margin = new Thickness(28) };
            root.Children.Add(new TextBlock
            {
                Text = "Sign in to Bririto",
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(26, 26, 26)),
                Margin = new Thickness(0, 0, 0, 12)
            });
            root.Children.Add(new TextBlock
            {
                Text = "Use the email and password of your Bririto account.",
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(72, 72, 72)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            });

            root.Children.Add(Caption("Email"));
            _email = new TextBox { Height = 30, FontSize = 13, Padding = new Thickness(4, 4, 4, 0), Margin = new Thickness(0, 0, 0, 12) };
            root.Children.Add(_email);
            root.Children.Add(Caption("Password"));
            _password = new PasswordBox { Height = 30, FontSize = 13, Padding = new Thickness(4, 4, 4, 0), Margin = new Thickness(0, 0, 0, 12) };
            root.Children.Add(_password);

            // The service's message goes here when sign-in fails.
            _error = new TextBlock
            {
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(192, 0, 0)),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 0, 0, 12)
            };
            root.Children.Add(_error);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            _signIn = ActionButton("Sign In", true);
            // The handler awaits SignInAsync, so the window stays responsive while the request
            // runs.
            _signIn.Click += async (_, __) => await SignInAsync();
            actions.Children.Add(_signIn);
            var cancel = ActionButton("Cancel", false);
            cancel.IsCancel = true;
            // IsCancel closes the window with DialogResult false.
            actions.Children.Add(cancel);
            root.Children.Add(actions);

            Content = root;
            // Focus is set on Loaded because the text box cannot take keyboard focus before the
            // window is loaded.
            Loaded += (_, __) => _email.Focus();
        }

        private async System.Threading.Tasks.Task SignInAsync()
        {
            // Trimmed, so an email of only spaces counts as empty; the password is checked and
            // sent as typed, without trimming.
            string email = (_email.Text ?? string.Empty).Trim();
            if (email.Length == 0 || _password.Password.Length == 0)
            {
                ShowError("Enter your email and password.");
                return;
            }

            // The form is locked while the request runs, so a second click cannot send it twice.
            SetBusy(true);
            AuthOperationResult result;
            try
            {
                result = await SupabaseAuthService.LoginWithEmail(email, _password.Password);
            }
            finally
            {
                // Runs in finally, so the form unlocks whether the login call returns or throws.
                SetBusy(false);
            }

            // Closed while the request ran: the user cancelled, so nothing is kept.
            if (!IsVisible) return;
            if (!result.Success)
            {
                ShowError(result.Error);
                return;
            }

            // Saved here: the start-up flow saves a session only after refreshing a stored one,
            // so this is what a later start restores.
            TokenStorageService.SaveSession(result.Session);
            Session = result.Session;
            // Falls back to the typed email when the session carries no email.
            UserEmail = result.Session.Email ?? email;
            // Setting DialogResult on a window shown with ShowDialog closes it, and ShowDialog
            // then returns true.
            DialogResult = true;
        }

        private void ShowError(string message)
        {
            // A null or blank service message is replaced by a generic one. Each failure
            // overwrites the text of the one line, so only the latest error shows.
            _error.Text = string.IsNullOrWhiteSpace(message) ? "Sign in failed." : message;
            _error.Visibility = Visibility.Visible;
        }

        private void SetBusy(bool busy)
        {
            _email.IsEnabled = !busy;
            _password.IsEnabled = !busy;
            _signIn.IsEnabled = !busy;
            // The label reverts to "Sign In" when SetBusy(false) runs in the finally block.
            _signIn.Content = busy ? "Signing In..." : "Sign In";
        }

        private static TextBlock Caption(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(72, 72, 72)),
                Margin = new Thickness(0, 0, 0, 4)
            };
        }

        /// <summary>
        /// The primary button gets IsDefault, so Enter triggers Sign In; together with IsCancel on
        /// Cancel, Escape closes the dialog.
        /// </summary>
        private static Button ActionButton(string label, bool isPrimary)
        {
            return new Button
            {
                Content = label,
                MinWidth = 105,
                Height = 36,
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(12, 0, 12, 0),
                IsDefault = isPrimary,
                Background = isPrimary
                    ? new SolidColorBrush(Color.FromRgb(0, 102, 204))
                    : new SolidColorBrush(Color.FromRgb(232, 232, 232)),
                Foreground = isPrimary ? Brushes.White : Brushes.Black
            };
        }
    }
}
