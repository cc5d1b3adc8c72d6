/*
 * Keeps each conversation's chat lines in memory and in per-conversation .log files under
 * ChatHistoryFolder, and sorts session status text into the visible feed. Lines added through
 * AddConversationLine go into _conversationLines and are appended to a log whose name is built
 * from the target's display name, type and id. ShowConversation loads up to the last 500 saved
 * lines when a conversation has nothing in memory, and draws them in a muted history style ahead
 * of live lines. Two JSON files sit beside the logs, a list of closed tab keys and an index of
 * conversation targets; both are read and rewritten whole, and I/O errors are swallowed. Status
 * strings from the session are marshalled onto the UI thread and filtered into footer-only noise,
 * optional debug lines or visible status lines, while logout and a disconnect status reset the
 * controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuickSL.Core;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace QuickSL.Desktop;

public partial class MainWindow : Window
{
/// <summary>
/// Reads the closed-tab key list as a case-insensitive set. A missing file, JSON null, an
/// unreadable file or malformed JSON all give an empty set, and blank entries are dropped, so
/// callers never receive null.
/// </summary>
private static HashSet<string> LoadClosedConversationTabKeys()
{
    try
    {
        if (!File.Exists(ClosedConversationTabsPath))
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var json = File.ReadAllText(ClosedConversationTabsPath);
        var keys = JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();

        return new HashSet<string>(
            keys.Where(x => !string.IsNullOrWhiteSpace(x)),
            StringComparer.OrdinalIgnoreCase);
    }
    catch
    {
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Rewrites the whole list, sorted with the default string comparer, after creating
/// ChatHistoryFolder. Any write failure is ignored, so the caller is never told that a save did not
/// happen.
/// </summary>
private static void SaveClosedConversationTabKeys(HashSet<string> keys)
{
    try
    {
        Directory.CreateDirectory(ChatHistoryFolder);
        File.WriteAllText(
            ClosedConversationTabsPath,
            JsonSerializer.Serialize(keys.OrderBy(x => x).ToList(), new JsonSerializerOptions
            {
                WriteIndented = true
            }));
    }
    catch
    {
    }
}

/// <summary>
/// Drops every key that IsGroupConversationKey accepts from the stored closed set, and rewrites the
/// file only when at least one key was removed.
/// </summary>
private static void PurgePersistentClosedGroupConversationKeys()
{
    var keys = LoadClosedConversationTabKeys();
    var removed = keys.RemoveWhere(IsGroupConversationKey);

    if (removed > 0)
        SaveClosedConversationTabKeys(keys);
}

private static void MarkConversationTabClosed(string key)
{
    // Status, local, the contacts mode tab and group keys are never recorded as closed, so these
    // tabs cannot be hidden across restarts by this list.
    if (string.IsNullOrWhiteSpace(key) ||
        key.Equals(StatusKey, StringComparison.OrdinalIgnoreCase) ||
        key.Equals(LocalKey, StringComparison.OrdinalIgnoreCase) ||
        key.Equals("mode:contacts", StringComparison.OrdinalIgnoreCase) ||
        IsGroupConversationKey(key))
    {
        return;
    }

    // This is a load, add and save round trip on each call; a key that is already present still
    // causes the file to be rewritten.
    var keys = LoadClosedConversationTabKeys();
    keys.Add(key);
    SaveClosedConversationTabKeys(keys);
}

private static void MarkConversationTabOpen(string key)
{
    if (string.IsNullOrWhiteSpace(key))
        return;

    var keys = LoadClosedConversationTabKeys();
    // The file is rewritten only when the key was actually in the set.
    if (keys.Remove(key))
        SaveClosedConversationTabKeys(keys);
}

private static bool IsConversationTabPersistentlyClosed(string key)
{
    // Group keys always report open here, which matches MarkConversationTabClosed never storing
    // them. Each call reads the file from disk again.
    if (string.IsNullOrWhiteSpace(key) || IsGroupConversationKey(key))
        return false;

    return LoadClosedConversationTabKeys().Contains(key);
}

    /// <summary>
    /// Deletes every index entry whose Key matches case-insensitively and rewrites the index sorted
    /// by DisplayName. Nothing is written when the file is missing or no entry matched, and any
    /// error leaves the file untouched.
    /// </summary>
    private void RemoveConversationTargetFromIndex(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return;

        try
        {
            if (!File.Exists(ChatHistoryIndexPath))
                return;

            var json = File.ReadAllText(ChatHistoryIndexPath);
            var targets = JsonSerializer.Deserialize<List<QuickSlHistoryTarget>>(json) ?? new();

            var removed = targets.RemoveAll(x =>
                x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

            if (removed > 0)
            {
                File.WriteAllText(
                    ChatHistoryIndexPath,
                    JsonSerializer.Serialize(targets.OrderBy(x => x.DisplayName).ToList(), new JsonSerializerOptions
                    {
                        WriteIndented = true
                    }));
            }
        }
        catch
        {
        }
    }private void SaveConversationTargetIndex(ChatTarget target)
    {
        // Status and local targets are never indexed, and neither is a target whose tab is
        // persistently closed, so a closed tab stays out of the index until
        // MarkConversationTabOpen clears its key.
        if (target.Type is ChatTargetType.Status or ChatTargetType.Local)
            return;

        if (IsConversationTabPersistentlyClosed(target.Key))
            return;


        try
        {
            Directory.CreateDirectory(ChatHistoryFolder);

            var targets = new List<QuickSlHistoryTarget>();

            if (File.Exists(ChatHistoryIndexPath))
            {
                var json = File.ReadAllText(ChatHistoryIndexPath);
                targets = JsonSerializer.Deserialize<List<QuickSlHistoryTarget>>(json) ?? new();
            }

            // Removing before adding makes this an upsert, so a changed display name replaces the
            // old entry instead of adding a second one for the same key.
            targets.RemoveAll(x => x.Key.Equals(target.Key, StringComparison.OrdinalIgnoreCase));
            // The type is stored as the enum member's name, not its numeric value.
            targets.Add(new QuickSlHistoryTarget(
                target.Key,
                target.Type.ToString(),
                target.Id,
                target.DisplayName));

            File.WriteAllText(
                ChatHistoryIndexPath,
                JsonSerializer.Serialize(targets.OrderBy(x => x.DisplayName).ToList(), new JsonSerializerOptions
                {
                    WriteIndented = true
                }));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Resolves the key to a ChatTarget from in-memory state first, so the file name depends on
    /// what is known at the time of the call; an unknown key falls back to a name built from the
    /// key itself.
    /// </summary>
    private string MakeSafeHistoryFileName(string key)
    {
        return MakeSafeHistoryFileName(key, TryGetHistoryTargetForKey(key));
    }

    private static string MakeLegacyKeyHistoryFileName(string key)
    {
        // Older naming scheme in which each run of characters outside letters, digits, underscore,
        // dot and hyphen becomes one underscore. For example, "im:abc def" becomes
        // "im_abc_def.log", and a null key becomes "conversation.log".
        var safe = Regex.Replace(key ?? "conversation", "[^a-zA-Z0-9_.-]+", "_");
        if (safe.Length > 120)
            safe = safe.Substring(0, 120);

        return safe + ".log";
    }

    /// <summary>
    /// Builds "name__type_id.log". For a Friend target named "Sample Name" with id
    /// "1a2b-3c4d-5e6f", the name becomes "Sample_Name" and the id is stripped to "1a2b3c4d5e6f",
    /// then cut to "1a2b3c4d5e", giving "Sample_Name__avatar_1a2b3c4d5e.log".
    /// </summary>
    private static string MakeSafeHistoryFileName(string key, ChatTarget? target)
    {
        var displayName = target?.DisplayName;

        if (string.IsNullOrWhiteSpace(displayName))
        {
            // Without a usable display name, the local key is written as "Nearby Chat" and any
            // other key is used as it stands.
            displayName = key.Equals(LocalKey, StringComparison.OrdinalIgnoreCase)
                ? "Nearby Chat"
                : key;
        }

        // A null target falls through to "chat". A RecentIm target whose key starts with "group"
        // is filed under "group".
        var typePrefix = target?.Type switch
        {
            ChatTargetType.Local => "nearby",
            ChatTargetType.Group => "group",
            ChatTargetType.Friend => "avatar",
            ChatTargetType.RecentIm when key.StartsWith("group", StringComparison.OrdinalIgnoreCase) => "group",
            _ => "chat"
        };

        // Space is in the allowed set, so the next replacement can turn each run of whitespace
        // into a single underscore.
        var safeName = Regex.Replace(displayName.Trim(), "[^a-zA-Z0-9_. -]+", "_").Trim();
        safeName = Regex.Replace(safeName, "\\s+", "_");
        // This fallback applies when the cleaned name ends up empty.
        if (string.IsNullOrWhiteSpace(safeName))
            safeName = "conversation";
        if (safeName.Length > 80)
            safeName = safeName.Substring(0, 80);

        // Only letters and digits of the id are kept, up to ten, so file names tell targets apart
        // by name plus at most ten id characters.
        var idPart = Regex.Replace(target?.Id ?? key ?? "conversation", "[^a-zA-Z0-9]+", "");
        if (idPart.Length > 10)
            idPart = idPart.Substring(0, 10);
        // An id made only of punctuation, for example, ends up as "local".
        if (string.IsNullOrWhiteSpace(idPart))
            idPart = "local";

        return $"{safeName}__{typePrefix}_{idPart}.log";
    }

    /// <summary>
    /// Checks recent targets first, then the ChatTarget stored in an open tab's Tag, then the
    /// selected target, and finally builds a Nearby Chat target for the local key. It returns null
    /// for anything else.
    /// </summary>
    private ChatTarget? TryGetHistoryTargetForKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;

        if (_recentTargets.TryGetValue(key, out var recentTarget))
            return recentTarget;

        if (_conversationTabItems.TryGetValue(key, out var tabItem) &&
            tabItem.Tag is ChatTarget tagTarget)
        {
            return tagTarget;
        }

        if (_selectedTarget is not null && _selectedTarget.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
            return _selectedTarget;

        if (key.Equals(LocalKey, StringComparison.OrdinalIgnoreCase))
            return new ChatTarget(ChatTargetType.Local, "local", "Nearby Chat");
        return null;
    }

    private void LoadConversationHistoryIfNeeded(string key)
    {
        // Loading happens only when the key has no lines in memory, so a conversation with live
        // lines never has history merged into it.
        if (_conversationLines.TryGetValue(key, out var existingLines) && existingLines.Count > 0)
            return;

        try
        {
            // The current naming scheme is tried first and the legacy key-based name second, so
            // older logs are still read.
            var path = Path.Combine(ChatHistoryFolder, MakeSafeHistoryFileName(key));

            if (!File.Exists(path))
            {
                var legacyPath = Path.Combine(ChatHistoryFolder, MakeLegacyKeyHistoryFileName(key));
                if (!File.Exists(legacyPath))
                    return;

                path = legacyPath;
            }

            // Keeps the last 500 lines that are neither blank nor transient.
            var lines = File.ReadAllLines(path)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Where(x => !IsTransientHistoryLine(x))
                .TakeLast(500)
                .ToList();

            // An empty result leaves both dictionaries unchanged. Otherwise the stored count marks
            // how many leading lines are history, and lines added later sit after that index.
            if (lines.Count > 0)
            {
                _conversationLines[key] = lines;
                _historyLoadedCounts[key] = lines.Count;
            }
        }
        catch
        {
        }
    }


    /// <summary>
    /// Blank lines count as transient. Party lines and the no-party-traffic notice are filtered
    /// both when saving and when loading.
    /// </summary>
    private static bool IsTransientHistoryLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return true;

        return line.Contains("[party]", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("No party traffic was observed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lines for the status key never reach disk. Each accepted line is appended with a trailing
    /// newline, and a failed append only skips that line.
    /// </summary>
    private void SaveConversationLineToDisk(string key, string line)
    {
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(line))
            return;

        if (string.Equals(key, StatusKey, StringComparison.OrdinalIgnoreCase))
            return;

        if (IsTransientHistoryLine(line))
            return;

        try
        {
            Directory.CreateDirectory(ChatHistoryFolder);

            var path = Path.Combine(ChatHistoryFolder, MakeSafeHistoryFileName(key));
            File.AppendAllText(path, line + Environment.NewLine);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rebuilds the feed from scratch on every switch: history is loaded first, then every stored
    /// line is drawn and the view scrolls to the newest.
    /// </summary>
    private void ShowConversation(ChatTarget target)
    {
        LoadConversationHistoryIfNeeded(target.Key);

        ConversationTitle.Text = target.DisplayName;
        ChatFeed.Items.Clear();

        if (_conversationLines.TryGetValue(target.Key, out var lines))
        {
            for (var i = 0; i < lines.Count; i++)
            {
                // The first historyCount lines are drawn as history. With a count of 3 and 5
                // lines, indices 0 to 2 are styled history and 3 to 4 are plain strings.
                var isHistory = _historyLoadedCounts.TryGetValue(target.Key, out var historyCount) && i < historyCount;
                AddLineToChatFeed(lines[i], isHistory);
            }
        }

        ScrollChatFeed();
    }

    private void AddLineToChatFeed(string line, bool isHistory = false)
    {
        // Live lines go in as raw strings. History lines are wrapped in a ListBoxItem holding a
        // grey TextBlock, and the raw text is kept in Tag.
        if (!isHistory)
        {
            ChatFeed.Items.Add(line);
            return;
        }

        var textBlock = new TextBlock
        {
            Text = line,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.None,
            Foreground = new SolidColorBrush(Color.FromRgb(150, 165, 175)),
            Margin = new Thickness(4, 2, 18, 2)
        };

        // Binding MaxWidth to the list's ActualWidth makes long history lines wrap at the feed's
        // width instead of widening the item.
        textBlock.SetBinding(FrameworkElement.MaxWidthProperty, new System.Windows.Data.Binding("ActualWidth")
        {
            Source = ChatFeed
        });

        ChatFeed.Items.Add(new ListBoxItem
        {
            Content = textBlock,
            Tag = line,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2, 1, 2, 1),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            ToolTip = "Saved chat history"
        });
    }

    private void ScrollChatFeed()
    {
        // An empty feed is skipped, because indexing Count - 1 would then be -1.
        if (ChatFeed.Items.Count > 0)
            ChatFeed.ScrollIntoView(ChatFeed.Items[ChatFeed.Items.Count - 1]);
    }

    /// <summary>
    /// Creates the list on first use. Each line is stored in memory and also passed to
    /// SaveConversationLineToDisk, which drops status-key and transient lines.
    /// </summary>
    private void AddConversationLine(string key, string line)
    {
        if (!_conversationLines.TryGetValue(key, out var lines))
        {
            lines = new List<string>();
            _conversationLines[key] = lines;
        }

        lines.Add(line);
        SaveConversationLineToDisk(key, line);
    }

    /// <summary>
    /// When the key is the selected target, the line is appended straight to the feed. When nothing
    /// is selected, the line is also copied into the status and local streams. When another target
    /// is selected, the line is only stored.
    /// </summary>
    private void AddLineToConversationAndVisible(string key, string line)
    {
        AddConversationLine(key, line);

        if (_selectedTarget is not null && _selectedTarget.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
        {
            ChatFeed.Items.Add(line);
            ChatFeed.ScrollIntoView(line);
            return;
        }

        if (_selectedTarget is null)
            AddVisibleStatusLine(line);
    }

    /// <summary>
    /// Each line is stored under both the status key and the local key, and it also reaches the
    /// local log file, since only the status key is kept off disk. It is shown when Local is
    /// selected or nothing is selected.
    /// </summary>
    private void AddVisibleStatusLine(string line)
    {
        AddConversationLine(StatusKey, line);
        AddConversationLine(LocalKey, line);

        if (_selectedTarget is not null && _selectedTarget.Key.Equals(LocalKey, StringComparison.OrdinalIgnoreCase))
        {
            ChatFeed.Items.Add(line);
            ChatFeed.ScrollIntoView(line);
            return;
        }

        if (_selectedTarget is null)
        {
            ChatFeed.Items.Add(line);
            ChatFeed.ScrollIntoView(line);
        }
    }

    /// <summary>
    /// Both the success and the failure of the join request are reported in the status stream.
    /// </summary>
    private void JoinGroupsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _session.RequestJoinKnownGroupChats();
            AddVisibleStatusLine("[status] Requested joins for known group chats.");
        }
        catch (Exception ex)
        {
            AddVisibleStatusLine("[error] Join groups failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the session's diagnostics report to a QuickSL folder in Documents, named with a
    /// local-time stamp in yyyyMMdd_HHmmss form, and opens it in Notepad. The path is quoted so
    /// spaces survive. If the launch fails, the report stays written and the error is shown.
    /// </summary>
    private void InspectButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var report = _session.GetClientDiagnostics();

            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var dir = Path.Combine(docs, "QuickSL");
            Directory.CreateDirectory(dir);

            var path = Path.Combine(
                dir,
                $"QuickSL_Diagnostics_{DateTime.Now:yyyyMMdd_HHmmss}.txt");

            File.WriteAllText(path, report);

            AddVisibleStatusLine(
                "[diagnostic] Wrote diagnostics to: " + path);
            AddVisibleStatusLine(
                "[diagnostic] Opening report in Notepad.");

            Process.Start(new ProcessStartInfo
            {
                FileName = "notepad.exe",
                Arguments = "\"" + path + "\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AddVisibleStatusLine("[error] Inspect failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Keeps the local tab, the contacts tab and conference tabs, and removes every other tab from
    /// both the TabControl and the dictionary. ToList takes a snapshot, because removing entries
    /// while enumerating a dictionary throws.
    /// </summary>
    private void CloseAllActiveChatsForLogout()
    {
        var keepTabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            LocalKey,
            "mode:contacts"
        };

        foreach (var pair in _conversationTabItems.ToList())
        {
            if (!keepTabs.Contains(pair.Key) && !IsConferenceConversationTabKey(pair.Key))
            {
                ConversationTabs.Items.Remove(pair.Value);
                _conversationTabItems.Remove(pair.Key);
            }
        }

        // Recent targets are pruned by the same keep rule, so the remaining tabs keep their
        // targets.
        foreach (var key in _recentTargets.Keys.ToList())
        {
            if (keepTabs.Contains(key))
                continue;

            if (IsConferenceConversationTabKey(key))
                continue;

            _recentTargets.Remove(key);
        }

        // In-memory closed group keys are cleared and Nearby Chat becomes the selected
        // conversation.
        _closedGroupConversationKeys.Clear();
        SelectTarget(new ChatTarget(ChatTargetType.Local, "local", "Nearby Chat"));
    }

    /// <summary>
    /// A key counts as a conference when its recent target's display name starts with the
    /// conference prefix, when it is a "recent:" key whose remainder is the id of such a RecentIm
    /// target, or when it starts with "party:".
    /// </summary>
    private bool IsConferenceConversationTabKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return false;

        if (_recentTargets.TryGetValue(key, out var target) &&
            target.DisplayName.StartsWith("Conference Chat with ", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (key.StartsWith("recent:", StringComparison.OrdinalIgnoreCase))
        {
            var sessionId = key.Substring("recent:".Length);
            return _recentTargets.Values.Any(x =>
                x.Type == ChatTargetType.RecentIm &&
                x.Id.Equals(sessionId, StringComparison.OrdinalIgnoreCase) &&
                x.DisplayName.StartsWith("Conference Chat with ", StringComparison.OrdinalIgnoreCase));
        }

        return key.StartsWith("party:", StringComparison.OrdinalIgnoreCase);
    }

    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        // Tabs are pruned before the session logs out, and the controls are then reset to the
        // logged-out state.
        CloseAllActiveChatsForLogout();
        _session.Logout();

        StatusText.Text = "Offline";
        HeaderStatusText.Text = "Disconnected";
        LoginButton.IsEnabled = true;
        LogoutButton.IsEnabled = false;
        RadarButton.IsEnabled = false;
        GoHomeButton.IsEnabled = false;
        SendTeleportButton.IsEnabled = false;
        RequestTeleportButton.IsEnabled = false;
        GroupNoticeButton.IsEnabled = false;
        SendButton.IsEnabled = false;
        InspectButton.IsEnabled = false;
        FetchLegacyInventoryButton.IsEnabled = false;
        JoinGroupsButton.IsEnabled = false;
        JoinGroupsButton.Visibility = System.Windows.Visibility.Collapsed;
        JoinGroupsButton.Visibility = System.Windows.Visibility.Collapsed;
        UsernameBox.IsEnabled = true;
        PasswordBox.IsEnabled = true;
        StopRadar(true);
        // Closed group keys are cleared both in memory and in the persisted file.
        _closedGroupConversationKeys.Clear();
        PurgePersistentClosedGroupConversationKeys();
        UpdatePartyChatButtonState();
        AddVisibleStatusLine("[status] Logged out.");
    }

    private void OnStatusChanged(string status)
    {
        // Dispatcher.Invoke runs the handler synchronously on the UI thread, so the calling thread
        // waits until the line has been handled.
        Dispatcher.Invoke(() =>
        {
            // Inventory noise never enters the feed; with debug checked it only replaces the
            // footer text.
            if (IsInventoryBackgroundNoise(status))
            {
                if (DebugCheckBox.IsChecked == true)
                    StatusText.Text = TrimStatusForFooter(status);
                return;
            }

            // Debug statuses reach the feed, with a [debug] prefix, only while the debug box is
            // checked.
            if (IsDebugStatus(status))
            {
                if (DebugCheckBox.IsChecked == true)
                    AddVisibleStatusLine("[debug] " + status);
                return;
            }

            AddVisibleStatusLine("[status] " + status);

            // A disconnect status is shown first and then resets the UI, so the explanatory line
            // appears after it.
            if (status.StartsWith("[session] Disconnected:", StringComparison.OrdinalIgnoreCase))
                ApplyDisconnectedUiState(status);
        });
    }

    /// <summary>
    /// Resets the same controls as logout but leaves tabs and the session alone, then adds a line
    /// telling the user to log in again.
    /// </summary>
    private void ApplyDisconnectedUiState(string reason)
    {
        StatusText.Text = "Offline";
        HeaderStatusText.Text = "Disconnected";
        LoginButton.IsEnabled = true;
        LogoutButton.IsEnabled = false;
        RadarButton.IsEnabled = false;
        GoHomeButton.IsEnabled = false;
        SendTeleportButton.IsEnabled = false;
        RequestTeleportButton.IsEnabled = false;
        GroupNoticeButton.IsEnabled = false;
        SendButton.IsEnabled = false;
        InspectButton.IsEnabled = false;
        FetchLegacyInventoryButton.IsEnabled = false;
        JoinGroupsButton.IsEnabled = false;
        JoinGroupsButton.Visibility = System.Windows.Visibility.Collapsed;
        UsernameBox.IsEnabled = true;
        PasswordBox.IsEnabled = true;
        StopRadar(true);
        AddVisibleStatusLine("[status] Quick SL marked the session disconnected. Relog before using Radar or Actions again.");
    }

    private static string TrimStatusForFooter(string status)
    {
        // Null or blank text is returned unchanged. With max at 96, a 100-character status shows
        // its first 96 characters plus "...".
        if (string.IsNullOrWhiteSpace(status))
            return status;

        const int max = 96;
        return status.Length <= max ? status : status.Substring(0, max) + "...";
    }

    private static bool IsInventoryBackgroundNoise(string status)
    {
        // Matching is by leading text only and ignores case; anything else counts as normal
        // status.
        return status.StartsWith("Inventory background index", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Inventory indexing:", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Inventory cache", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Requesting folder contents:", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Trying RequestFolderContents", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Trying FolderContentsAsync", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("RequestFolderContents returned", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("FolderContentsAsync returned", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("RequestFolderContents timed out", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("FolderContents timed out", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("RequestFolderContents failed", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("FolderContents failed", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Store.GetContents", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Folder contents loaded", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Last inventory fetch warning", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Folder contents fetch failed", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Saved inventory metadata cache", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Loaded inventory metadata cache", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Inventory cache load failed", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Inventory cache save failed", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Full inventory fetch", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Requesting full inventory", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDebugStatus(string status)
    {
        // Blank text is not treated as debug, so it falls through and is shown as a status line.
        if (string.IsNullOrWhiteSpace(status))
            return false;

        // Keep raw protocol/debug traffic out of the main client window by default.
        return status.StartsWith("[party-debug]", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Sent party session message", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Sent party SessionSend message", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Party follow-up", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("RX IM #", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("IM metadata:", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Local chat metadata:", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Typing/empty IM ignored:", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Local chat metadata:", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Typing/empty IM ignored:", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Typing event ignored:", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Typing/empty IM ignored:", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Requested current groups", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Requested group chat join:", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Group join request throttled:", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Sent group message attempt", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Sent direct IM attempt", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Payment attempt sent:", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Money event:", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Money event hooked:", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Money event hook failed", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Money event scan failed", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Money event parse failed", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Requested money balance", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("No RequestBalance method found", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Balance request failed", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Sent local chat:", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Sent session message", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Sent group/session message", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Sent session message", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Requested joins for", StringComparison.OrdinalIgnoreCase) ||
               status.StartsWith("Friend presence", StringComparison.OrdinalIgnoreCase);
    }
}
