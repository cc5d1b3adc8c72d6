using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuickSL.Core;

namespace QuickSL.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Makes a target the current one: the contacts target shows the Contacts panel with no message
    /// input, every other target the chat panel with its conversation and the input. Its tab is
    /// selected (and reopened if the user had closed it) and its unread mark cleared.
    /// </summary>
    private void SelectTarget(ChatTarget target)
    {
        _selectedTarget = target;
        target.HasUnread = false;

        // The tab may hold an older instance of the same target, and its flag drives the tab header.
        if (_conversationTabItems.TryGetValue(target.Key, out var tabItem) && tabItem.Tag is ChatTarget tabTarget)
            tabTarget.HasUnread = false;

        SettingsPanel.Visibility = Visibility.Collapsed;

        if (target.Type == ChatTargetType.Contacts)
        {
            ChatPanel.Visibility = Visibility.Collapsed;
            ContactsPanel.Visibility = Visibility.Visible;
            InputPanelChrome.Visibility = Visibility.Collapsed;
        }
        else
        {
            ContactsPanel.Visibility = Visibility.Collapsed;
            ChatPanel.Visibility = Visibility.Visible;
            InputPanelChrome.Visibility = Visibility.Visible;
            ShowConversation(target);
        }

        CurrentTargetText.Text = "To: " + target.DisplayName;

        MarkConversationTabOpen(target.Key);
        SelectConversationTab(target);
        RefreshTargetVisuals();
        RefreshConversationTabVisuals();
    }

    /// <summary>
    /// Party chat needs a live session and at least two friends selected in FriendsList.
    /// </summary>
    private void UpdatePartyChatButtonState()
    {
        if (PartyChatButton is null)
            return;

        PartyChatButton.IsEnabled = _session.IsLoggedIn && GetSelectedFriendTargets().Count >= 2;
    }

    private List<ChatTarget> GetSelectedFriendTargets()
    {
        return FriendsList.SelectedItems
            .OfType<ListBoxItem>()
            .Select(x => x.Tag)
            .OfType<ChatTarget>()
            .Where(x => x.Type == ChatTargetType.Friend)
            .ToList();
    }

    /// <summary>
    /// Announces in Nearby Chat each avatar the session reports nearby that this radar run has not
    /// announced yet. An empty scan is only reported when asked, so quiet timer ticks stay quiet.
    /// </summary>
    private void ScanRadarNow(bool announceEmptyResults)
    {
        try
        {
            var avatars = _session.GetNearbyAvatars();

            if (avatars.Count == 0)
            {
                if (announceEmptyResults)
                    AddLineToConversationAndVisible(LocalKey, $"[{DateTime.Now:T}] Radar: no avatars nearby.");
                return;
            }

            foreach (var avatar in avatars)
            {
                if (!_radarKnownNearbyAvatars.Add(avatar.Id))
                    continue;

                AddLineToConversationAndVisible(LocalKey, $"[{DateTime.Now:T}] Radar: {FormatNameWithLegacy(NameCleanup.StripLegacyParts(avatar.Name))} is nearby.");
            }
        }
        catch (Exception ex)
        {
            AddVisibleStatusLine("[radar] Scan failed: " + ex.Message);
        }
    }

    /// <summary>
    /// A teleport can drop the session, which the grid reports only later, so the session's own
    /// state is read after a short wait. async void: it runs on its own after the caller returns,
    /// so every failure is caught here.
    /// </summary>
    private async void AddTeleportLocationConfirmationAsync(string label)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(5));

            if (_session.IsLoggedIn && _session.IsNetworkConnected)
            {
                AddVisibleStatusLine($"[teleport] {label} teleport: session still online ({_session.ConnectionSummary}).");
            }
            else
            {
                AddVisibleStatusLine($"[teleport] {label} teleport: the session did not survive ({_session.ConnectionSummary}). Relog to continue.");
            }
        }
        catch (Exception ex)
        {
            AddVisibleStatusLine("[teleport] " + label + " teleport check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Walks up from the clicked element to the nearest parent of the given type, or null. Text
    /// elements such as Run are not visuals, so their logical parent is followed instead.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child is not null && child is not T)
        {
            child = child is Visual
                ? VisualTreeHelper.GetParent(child)
                : LogicalTreeHelper.GetParent(child);
        }

        return child as T;
    }

    /// <summary>
    /// System senders come with the all-zero UUID; the marketplace also signs with its own name.
    /// </summary>
    private static bool IsMarketplaceSender(string? value)
    {
        return LooksLikeNullUuid(value)
            || (value ?? "").Contains("Marketplace", StringComparison.OrdinalIgnoreCase);
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text.Trim();
        var password = PasswordBox.Password;

        SetLoginUiBusy(true);

        try
        {
            var success = await _session.LoginAsync(username, password, null, _savedMfaHash);

            // An account that needs a verification code fails with this grid error key; the code
            // from the dialog goes with a second login.
            if (!success && string.Equals(_session.LastLoginErrorKey, "mfa_challenge", StringComparison.OrdinalIgnoreCase))
            {
                var mfaWindow = new MfaWindow
                {
                    Owner = this
                };

                if (mfaWindow.ShowDialog() == true)
                    success = await _session.LoginAsync(username, password, mfaWindow.MfaCode, _savedMfaHash);
            }

            if (!success)
            {
                // An empty username or password is reported by the core through its status line
                // and leaves no login message.
                if (!string.IsNullOrWhiteSpace(_session.LastLoginMessage))
                    AddVisibleStatusLine("[error] Login failed: " + _session.LastLoginMessage);
                SetLoginUiBusy(false);
                return;
            }

            if (!string.IsNullOrWhiteSpace(_session.LastMfaHash))
                _savedMfaHash = _session.LastMfaHash;

            LoginButton.IsEnabled = false;
            LogoutButton.IsEnabled = true;
            RadarButton.IsEnabled = true;
            GoHomeButton.IsEnabled = true;
            SendTeleportButton.IsEnabled = true;
            RequestTeleportButton.IsEnabled = true;
            GroupNoticeButton.IsEnabled = true;
            SendButton.IsEnabled = true;
            InspectButton.IsEnabled = true;
            FetchLegacyInventoryButton.IsEnabled = true;
            JoinGroupsButton.IsEnabled = true;
            JoinGroupsButton.Visibility = Visibility.Visible;
            UsernameBox.IsEnabled = false;
            PasswordBox.IsEnabled = false;

            StatusText.Text = "Online: " + _session.AvatarName;
            HeaderStatusText.Text = "Connected";
            TopBalanceText.Text = _session.GetBalanceText();

            SaveUserSettings(username, password);
            RefreshFriends();
            RefreshGroups();
            UpdatePartyChatButtonState();
        }
        catch (Exception ex)
        {
            AddVisibleStatusLine("[error] Login failed: " + ex.Message);
            SetLoginUiBusy(false);
        }
    }

    /// <summary>
    /// Fills the login fields from UserSettingsPath. The password is kept protected for the
    /// current Windows user, and an unreadable file leaves the fields empty.
    /// </summary>
    private void LoadUserSettings()
    {
        try
        {
            if (!File.Exists(UserSettingsPath))
                return;

            var settings = JsonSerializer.Deserialize<QuickSlUserSettings>(File.ReadAllText(UserSettingsPath));

            if (settings is null)
                return;

            RememberUsernameCheckBox.IsChecked = settings.RememberUsername;
            RememberPasswordCheckBox.IsChecked = settings.RememberPassword;

            if (settings.RememberUsername)
                UsernameBox.Text = settings.Username;

            if (settings.RememberPassword && !string.IsNullOrWhiteSpace(settings.ProtectedPassword))
            {
                var bytes = ProtectedData.Unprotect(
                    Convert.FromBase64String(settings.ProtectedPassword),
                    null,
                    DataProtectionScope.CurrentUser);
                PasswordBox.Password = Encoding.UTF8.GetString(bytes);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Saves the two remember choices with the username and the password they allow; a password is
    /// only written protected for the current Windows user.
    /// </summary>
    private void SaveUserSettings(string username, string password)
    {
        try
        {
            var rememberUsername = RememberUsernameCheckBox.IsChecked == true;
            var rememberPassword = RememberPasswordCheckBox.IsChecked == true;

            var protectedPassword = rememberPassword
                ? Convert.ToBase64String(ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(password),
                    null,
                    DataProtectionScope.CurrentUser))
                : "";

            var settings = new QuickSlUserSettings(
                rememberUsername ? username : "",
                rememberUsername,
                rememberPassword,
                protectedPassword);

            Directory.CreateDirectory(SettingsFolder);
            File.WriteAllText(UserSettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
        }
        catch (Exception ex)
        {
            AddVisibleStatusLine("[error] Could not save login settings: " + ex.Message);
        }
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        await SendSelectedMessageAsync();
    }

    private async void MessageBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        await SendSelectedMessageAsync();
    }

    /// <summary>
    /// Starts a conference with the selected friends. The core routes the party's incoming lines
    /// under "recent:" plus the short session id, so the conversation is opened under that key.
    /// </summary>
    private async void PartyChatButton_Click(object sender, RoutedEventArgs e)
    {
        var friends = GetSelectedFriendTargets();

        if (friends.Count < 2)
        {
            AddVisibleStatusLine("[party] Select two or more friends first (Ctrl+click).");
            return;
        }

        try
        {
            PartyChatButton.IsEnabled = false;

            var result = await _session.StartPartyChatAsync(
                friends.Select(x => x.Id).ToList(),
                friends.Select(x => x.DisplayName).ToList());

            AddVisibleStatusLine(result.Message);

            if (result.Success)
            {
                SelectTarget(new ChatTarget(ChatTargetType.RecentIm, result.ShortSessionId, result.DisplayName));
            }
        }
        catch (Exception ex)
        {
            AddVisibleStatusLine("[party] Party Chat failed: " + ex.Message);
        }
        finally
        {
            UpdatePartyChatButtonState();
        }
    }

    private async void GoHomeButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            GoHomeButton.IsEnabled = false;

            var result = await _session.TeleportHomeAsync();
            AddVisibleStatusLine(result.Message);

            if (result.Success)
                AddTeleportLocationConfirmationAsync("Home");
        }
        catch (Exception ex)
        {
            AddVisibleStatusLine("[teleport] Go home failed: " + ex.Message);
        }
        finally
        {
            // As with the legacy inventory fetch, a logout during the teleport leaves it disabled.
            GoHomeButton.IsEnabled = _session.IsLoggedIn;
        }
    }
}

/// <summary>
/// Name clean-up for names that may already carry a legacy handle.
/// </summary>
internal static class NameCleanup
{
    private static readonly Regex TrailingLegacyHandle = new(
        @"\s*\([a-z0-9_.\-]+\)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Drops a trailing legacy handle and a " Resident" last name: "Ann Lee (ann.lee)" gives "Ann
    /// Lee" and "Ann Resident" gives "Ann", so FormatNameWithLegacy then adds exactly one handle.
    /// </summary>
    public static string StripLegacyParts(string? name)
    {
        var clean = TrailingLegacyHandle.Replace(name ?? "", "").Trim();

        if (clean.EndsWith(" Resident", StringComparison.OrdinalIgnoreCase))
            clean = clean[..^" Resident".Length].Trim();

        return clean;
    }
}
