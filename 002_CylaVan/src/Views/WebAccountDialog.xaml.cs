/*
 * Collects a web account's username, password and role when adding an account, or only a new
 * password when resetting one. The public properties expose the entered values once ShowDialog
 * returns true. OK checks the username (add mode only), then the password, then the confirmation,
 * and shows the first failing message instead of closing.
 */
using System.Windows;
using CylaVan.Web.Security;

namespace CylaVan.Views;

public partial class WebAccountDialog : Window
{
    private readonly bool _resetOnly;

    public string Username => UsernameBox.Text.Trim();
    public string Password => PasswordBox1.Password;
    /// <summary>
    /// Any selected value other than the string "Admin", including null, maps to User.
    /// </summary>
    public WebRole Role => (RoleCombo.SelectedValue as string) == "Admin" ? WebRole.Admin : WebRole.User;

    public WebAccountDialog()
    {
        InitializeComponent();
        Title = "Add Web Account";
        RoleCombo.SelectedValue = "User";
        Loaded += (_, __) => UsernameBox.Focus();
    }

    /// <summary>
    /// Runs the default setup first, then preselects the role by its enum name, e.g. WebRole.Admin
    /// selects "Admin".
    /// </summary>
    public WebAccountDialog(WebRole suggested) : this() => RoleCombo.SelectedValue = suggested.ToString();

    /// <summary>Reset-password mode: the account is fixed, only the new password is asked for.</summary>
    public WebAccountDialog(string username) : this()
    {
        _resetOnly = true;
        Title = "Reset Password — " + username;
        UsernameRow.Visibility = RoleRow.Visibility = Visibility.Collapsed;
        PasswordLabel.Text = "New password:";
        // Added after the default constructor's Loaded handler, so it runs second and leaves focus
        // on the password box.
        Loaded += (_, __) => PasswordBox1.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        string? error = _resetOnly ? null : PasswordPolicy.CheckUsername(Username);
        // Each ??= check runs only while error is still null, so the earliest failure is the one
        // shown.
        error ??= PasswordPolicy.CheckPassword(Password);
        error ??= Password != PasswordBox2.Password ? "The passwords don't match." : null;
        if (error != null)
        {
            ErrorText.Text = error;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
