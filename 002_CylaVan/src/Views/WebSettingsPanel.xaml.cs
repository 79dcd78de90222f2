/*
 * Edits the web player's enable switch, address and port, and manages its accounts through
 * WebAccountService. The boxes are filled from AppSettings in the constructor, and Apply writes
 * them back only when both the address and the port are valid. Every account action, and the first
 * load on Loaded, goes through RunAsync. RunAsync runs the change, shows any WebAccountException,
 * reloads the list and restores the selection. UpdateButtons then sets which account buttons are
 * enabled and their labels from the selected account.
 */
using System.Net;
using System.Windows;
using System.Windows.Controls;
using CylaVan.Models;
using CylaVan.Web.Security;

namespace CylaVan.Views;

/// <summary>
/// The web player's settings (enable, address, port) and its accounts: add, reset password, change role,
/// disable and delete. Account changes are saved at once; the other fields go to the settings on Apply.
/// </summary>
public partial class WebSettingsPanel : UserControl
{
    private readonly AppSettings _settings;
    private readonly WebAccountService _accounts;

    public WebSettingsPanel(AppSettings settings, WebAccountService accounts)
    {
        InitializeComponent();
        _settings = settings;
        _accounts = accounts;
        EnabledBox.IsChecked = settings.WebServerEnabled;
        AddressBox.Text = settings.WebServerAddress;
        PortBox.Text = settings.WebServerPort.ToString();
        // No account is selected yet, so the four account buttons start disabled.
        UpdateButtons();
        // The first list of accounts is loaded here, because RunAsync reloads it even when the
        // change does nothing.
        Loaded += async (_, _) => await RunAsync(async () =>
        {
            // Runs only when the settings still hold the older single admin password hash.
            if (!string.IsNullOrEmpty(_settings.WebAdminPasswordHash))
                await _accounts.ImportLegacyAdminAsync(_settings.WebAdminPasswordHash);
        });
    }

    /// <summary>Copies enable, address and port into the settings; returns why they will not do (nothing copied), or null.</summary>
    public string? Apply()
    {
        var address = AddressBox.Text.Trim();
        // Only a literal IP address is accepted. A host name such as localhost is refused.
        if (!IPAddress.TryParse(address, out _))
            return "The web player's address must be an IP address, such as 127.0.0.1 or 0.0.0.0.";
        // For example, "8080" is accepted, and "0", "70000" or an empty box are refused.
        if (!int.TryParse(PortBox.Text.Trim(), out var port) || port is < 1 or > 65535)
            return "The web player's port must be a number from 1 to 65535.";
        _settings.WebServerEnabled = EnabledBox.IsChecked == true;
        _settings.WebServerAddress = address;
        _settings.WebServerPort = port;
        return null;
    }

    /// <summary>
    /// Gives null when nothing is selected. Each action handler returns early in that case.
    /// </summary>
    private WebAccountInfo? Selected => AccountsList.SelectedItem as WebAccountInfo;

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        // The first account has to be an Admin, so the dialog suggests that while none exists.
        var suggested = AccountsList.Items.Count == 0 ? WebRole.Admin : WebRole.User;
        // The window holding the panel owns the dialog.
        var dlg = new WebAccountDialog(suggested) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true)
            await RunAsync(() => _accounts.CreateAsync(dlg.Username, dlg.Password, dlg.Role));
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } account) return;
        var dlg = new WebAccountDialog(account.Username) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true)
            await RunAsync(() => _accounts.SetPasswordAsync(account.Id, dlg.Password));
    }

    private async void Role_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } account) return;
        // Switches between Admin and User. A refusal from the service shows in ErrorText.
        await RunAsync(() => _accounts.SetRoleAsync(account.Id, account.Role == WebRole.Admin ? WebRole.User : WebRole.Admin));
    }

    private async void Disable_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } account) return;
        // Flips the account's disabled state.
        await RunAsync(() => _accounts.SetDisabledAsync(account.Id, !account.Disabled));
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } account) return;
        // Confirm returns false for Cancel, Enter or closing, so only the Delete button goes on.
        if (!ThemedMessageDialog.Confirm(Window.GetWindow(this), $"Delete the web account \"{account.Username}\"?",
                "Delete Web Account", "Delete", "Cancel"))
            return;
        await RunAsync(() => _accounts.DeleteAsync(account.Id));
    }

    private void AccountsList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

    private void UpdateButtons()
    {
        var account = Selected;
        // All four buttons share one state: enabled only when an account is selected.
        ResetButton.IsEnabled = RoleButton.IsEnabled = DisableButton.IsEnabled = DeleteButton.IsEnabled = account != null;
        // With no account selected, the labels fall back to "Make Admin" and "Disable".
        RoleButton.Content = account?.Role == WebRole.Admin ? "Make User" : "Make Admin";
        DisableButton.Content = account?.Disabled == true ? "Enable" : "Disable";
    }

    /// <summary>Runs one account change, shows the service's refusal if any, and reloads the list.</summary>
    private async Task RunAsync(Func<Task> change)
    {
        // Clears the previous error so it does not stay shown after a later change works.
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            await change();
        }
        catch (WebAccountException ex)
        {
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
        }
        // The Id is saved before the list is replaced, because the new list holds new objects. A
        // deleted account leaves nothing selected.
        var selectedId = Selected?.Id;
        var list = await _accounts.ListAsync();
        AccountsList.ItemsSource = list;
        AccountsList.SelectedItem = list.FirstOrDefault(a => a.Id == selectedId);
        UpdateButtons();
    }
}
