using System;
using System.Windows;

namespace LanteZa;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        // Checks for updates once the window has loaded.
        Loaded += async (_, _) => await Updater.CheckAsync();
        // Enter in the password box signs in only while the button is enabled, so a sign-in
        // already under way is not started twice.
        Pw.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Enter && SignIn.IsEnabled) SignIn_Click(s, e); };
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        Err.Text = "";
        // The button stays disabled until Login returns, blocking repeat clicks and Enter.
        SignIn.IsEnabled = false;
        SignIn.Content = "Signing in…";
        if (await Api.Login(Email.Text.Trim(), Pw.Password))
        {
            new MainWindow().Show();
            Close();
        }
        else
        {
            Err.Text = "Invalid email or password.";
            SignIn.IsEnabled = true;
            SignIn.Content = "Sign in";
        }
    }
}
