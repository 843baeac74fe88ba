/*
 * Dialog that collects an email and password and passes them to AccountStore.SignInAsync. On
 * success it sets DialogResult to true, which closes it. A reason given at construction and any
 * sign-in failure are shown in the same error text.
 */
using System.Windows;

namespace Obrovex.App;

/// Asks for the account's email and password.
public partial class LoginWindow : Window
{
    private readonly AccountStore _account;

    /// A licence turned away argues nothing — it names what happened.
    public LoginWindow(AccountStore account, string? reason = null)
    {
        InitializeComponent();
        _account = account;
        // Prefills the previously saved email, if there is one.
        EmailBox.Text = account.Email ?? "";
        if (reason is not null)
            ShowError(reason);
        // Puts the cursor in the password box when the email is already filled in.
        Loaded += (_, _) => (EmailBox.Text.Length > 0 ? (UIElement)PasswordBox : EmailBox).Focus();
    }

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        // Both fields must be non-empty before any request is sent; only the email is trimmed.
        if (email.Length == 0 || PasswordBox.Password.Length == 0)
        {
            ShowError("اكتب البريد وكلمة السر.");
            return;
        }

        // Disabling the button stops a second submit while the request is awaited.
        SignInButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            var error = await _account.SignInAsync(email, PasswordBox.Password, CancellationToken.None);
            if (error is null) { DialogResult = true; return; }
            ShowError(error);
        }
        finally
        {
            // The password is cleared after both success and failure, and the button comes back
            // on.
            PasswordBox.Clear();
            SignInButton.IsEnabled = true;
        }
    }

    private void OnRegister(object sender, RoutedEventArgs e)
    {
        // Opens the server's base address in the default browser through the shell.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_account.Server.ToString()) { UseShellExecute = true });
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
