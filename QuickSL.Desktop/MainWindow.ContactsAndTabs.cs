/*
 * Handles the contacts side of the main window and its strip of conversation tabs. It sends typed
 * text to the chosen chat target, fills the friend and group lists from the session with search
 * filtering, and colours list items and tabs by selection and unread state. It also starts
 * teleport and group-notice actions. A chosen tab, or a double-clicked friend or group, is handed
 * to SelectTarget, while sending and restyling read _selectedTarget. Each tab is a ListBoxItem
 * kept in _conversationTabItems by target key, with its ChatTarget in Tag, and
 * _suppressConversationTabSelection stops tab selection made in code from reaching SelectTarget
 * again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using QuickSL.Core;
using System.Net.Http;
using System.Windows.Media;
using System.Text.Json;

using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Input;


namespace QuickSL.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sends the trimmed text to _selectedTarget by its type and echoes it into that conversation.
    /// Whitespace-only input does nothing, and having no selection only adds a status line.
    /// </summary>
    private async Task SendSelectedMessageAsync()
    {
        var message = MessageBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(message))
            return;

        if (_selectedTarget is null)
        {
            AddVisibleStatusLine("[status] Select a friend, group, recent IM, or Local Chat first.");
            return;
        }

        // Capturing the target here keeps the echo and any error line on the conversation the send
        // started with, even if the selection changes while the send is awaited.
        var target = _selectedTarget;
        var targetKey = target.Key;

        if (DebugCheckBox.IsChecked == true)
        {
            AddLineToConversationAndVisible(
                targetKey,
                $"[debug] Sending to {target.Type}: {target.DisplayName}"
            );
        }

        try
        {
            // Types with no case here, such as Contacts, send nothing but still reach the echo and
            // the clearing below.
            switch (target.Type)
            {   
                case ChatTargetType.RecentIm:
                    // A recent IM whose Id starts with "friend:" goes out as a direct message with
                    // the prefix cut, e.g. "friend:abc" sends to "abc"; any other Id is used
                    // unchanged as a session message.
                    if (target.Id.StartsWith("friend:", StringComparison.OrdinalIgnoreCase))
                    {
                        var friendId = target.Id["friend:".Length..];
                        await _session.SendDirectMessageAsync(friendId, message);
                    }
                    else
                    {
                        await _session.SendSessionMessageAsync(target.Id, message);
                    }
                    break;

                case ChatTargetType.Local:
                    await _session.SendLocalChatAsync(message);
                    break;

                case ChatTargetType.Friend:
                    await _session.SendDirectMessageAsync(target.Id, message);
                    break;

                case ChatTargetType.Group:
                    await _session.SendGroupMessageAsync(target.Id, message);
                    break;
            }

            // Stored per conversation key, so each target keeps its own last sent text.
            _lastSentByConversation[targetKey] = message;

            if (targetKey.Equals(LocalKey, StringComparison.OrdinalIgnoreCase))
            {
                _lastSentByConversation[LocalKey] = message;
            }

            // The "T" format gives the current culture's long time pattern.
            AddLineToConversationAndVisible(
                targetKey,
                $"[{DateTime.Now:T}] Me: {message}"
            );

            // Reached only after the send succeeds, so a failed send leaves the text in the box to
            // retry.
            MessageBox.Clear();

            if (DebugCheckBox.IsChecked == true)
            {
                AddLineToConversationAndVisible(targetKey, "[status] Send completed.");
            }
        }
        catch (Exception ex)
        {
            // Any exception from the session call lands here and is shown as an error line in the
            // target's conversation instead of escaping.
            AddLineToConversationAndVisible(
                targetKey,
                "[error] Send failed: " + ex.Message
            );
        }
    }

    /// <summary>
    /// Shows only the friends panel and marks the Friends button as the active mode.
    /// </summary>
    private void FriendsModeButton_Click(object sender, RoutedEventArgs e)
    {
        FriendsPanel.Visibility = Visibility.Visible;
        GroupsPanel.Visibility = Visibility.Collapsed;
        UpdateContactsModeButtonState(friendsActive: true);
    }

    /// <summary>
    /// Shows only the groups panel and marks the Groups button as the active mode.
    /// </summary>
    private void GroupsModeButton_Click(object sender, RoutedEventArgs e)
    {
        FriendsPanel.Visibility = Visibility.Collapsed;
        GroupsPanel.Visibility = Visibility.Visible;
        UpdateContactsModeButtonState(friendsActive: false);
    }

    /// <summary>
    /// Records the mode and swaps styles: the active button gets SelectedItemBrush with white bold
    /// text, the other gets the normal background and theme text, and both are set back to full
    /// opacity.
    /// </summary>
    private void UpdateContactsModeButtonState(bool friendsActive)
    {
        _friendsModeActive = friendsActive;

        var normalBg = NormalItemBrush;
        var normalFg = _themeTextBrush;

        var activeBg = SelectedItemBrush;
        var activeFg = System.Windows.Media.Brushes.White;

        FriendsModeButton.Background = friendsActive ? activeBg : normalBg;
        FriendsModeButton.Foreground = friendsActive ? activeFg : normalFg;
        FriendsModeButton.FontWeight = friendsActive ? FontWeights.Bold : FontWeights.Normal;
        FriendsModeButton.Opacity = 1.0;

        GroupsModeButton.Background = friendsActive ? normalBg : activeBg;
        GroupsModeButton.Foreground = friendsActive ? normalFg : activeFg;
        GroupsModeButton.FontWeight = friendsActive ? FontWeights.Normal : FontWeights.Bold;
        GroupsModeButton.Opacity = 1.0;
    }

    /// <summary>
    /// Enter in either search box reruns that list's filter, and Handled stops the key from being
    /// handled further.
    /// </summary>
    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;

            if (sender == FriendSearchBox)
                RefreshFriends();

            if (sender == GroupSearchBox)
                RefreshGroups();
        }
    }

    private void FriendSearchButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshFriends();
    }

    private void ClearFriendSearchButton_Click(object sender, RoutedEventArgs e)
    {
        FriendSearchBox.Text = "";
        RefreshFriends();
    }

    private void GroupSearchButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshGroups();
    }

    private void ClearGroupSearchButton_Click(object sender, RoutedEventArgs e)
    {
        GroupSearchBox.Text = "";
        RefreshGroups();
    }

    /// <summary>
    /// Rebuilds the friend list from the session, keeping names that contain the search text
    /// case-insensitively and putting online friends first, then sorting by name.
    /// </summary>
    private void RefreshFriends()
    {
        FriendsList.Items.Clear();

        var friendFilter = FriendSearchBox?.Text?.Trim() ?? "";
        var friends = _session.GetFriends();

        // For example, with the filter "an", "Anna" (offline) and "Dan" (online) both stay, and
        // Dan sorts above Anna because true sorts before false in descending order.
        var visibleFriends = friends
            .Where(x =>
                string.IsNullOrWhiteSpace(friendFilter) ||
                x.Name.Contains(friendFilter, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.IsOnline)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var friend in visibleFriends)
        {
            var displayName = FormatNameWithLegacy(friend.Name);

            var target = new ChatTarget(ChatTargetType.Friend, friend.Id, displayName)
            {
                IsOnline = friend.IsOnline
            };

            FriendsList.Items.Add(CreateTargetItem(target));
        }

        // The placeholder has no Tag and is disabled, so the selection, Ctrl-click and
        // double-click handlers all skip it. Its text tells an empty session list apart from one
        // that the filter emptied.
        if (visibleFriends.Count == 0)
        {
            FriendsList.Items.Add(new ListBoxItem
            {
                Content = friends.Count == 0
                    ? "No friends returned yet"
                    : "No friends match search",
                IsEnabled = false
            });
        }

        if (DebugCheckBox.IsChecked == true)
        {
            AddVisibleStatusLine($"[status] Friends shown: {visibleFriends.Count} / {friends.Count}");
        }

        // Called after the rebuild because the old selection was removed along with the cleared
        // items.
        UpdatePartyChatButtonState();
    }

    /// <summary>
    /// Same rebuild as for friends, but groups are ordered by name only and their names go through
    /// CleanDisplayName.
    /// </summary>
    private void RefreshGroups()
    {
        GroupsList.Items.Clear();

        var groupFilter = GroupSearchBox?.Text?.Trim() ?? "";
        var groups = _session.GetGroups();

        var visibleGroups = groups
            .Where(x =>
                string.IsNullOrWhiteSpace(groupFilter) ||
                x.Name.Contains(groupFilter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var group in visibleGroups)
        {
            var target = new ChatTarget(
                ChatTargetType.Group,
                group.Id,
                CleanDisplayName(group.Name)
            );

            GroupsList.Items.Add(CreateTargetItem(target));
        }

        if (visibleGroups.Count == 0)
        {
            GroupsList.Items.Add(new ListBoxItem
            {
                Content = groups.Count == 0
                    ? "No groups returned yet"
                    : "No groups match search",
                IsEnabled = false
            });
        }

        if (DebugCheckBox.IsChecked == true)
        {
            AddVisibleStatusLine($"[status] Groups shown: {visibleGroups.Count} / {groups.Count}");
        }
    }

    /// <summary>
    /// The ChatTarget in Tag is what the selection and visual-refresh code reads back later. In
    /// debug mode the tooltip shows type and id instead of the name.
    /// </summary>
    private ListBoxItem CreateTargetItem(ChatTarget target)
    {
        return new ListBoxItem
        {
            Content = target.DisplayName,
            Tag = target,
            Foreground = target.IsOnline ? OnlineFriendBrush : NormalTextBrush,
            FontWeight = target.IsOnline ? FontWeights.Bold : FontWeights.Normal,
            Background = GetTargetBrush(target),
            ToolTip = DebugCheckBox.IsChecked == true
                ? $"{target.Type}: {target.Id}"
                : target.DisplayName
        };
    }

    /// <summary>
    /// Priority is selected first, then unread, then normal, so a selected target with unread
    /// messages still shows as selected.
    /// </summary>
    private Brush GetTargetBrush(ChatTarget target)
    {
        if (_selectedTarget != null &&
            _selectedTarget.Key.Equals(target.Key, StringComparison.OrdinalIgnoreCase))
        {
            return SelectedItemBrush;
        }

        if (target.HasUnread)
            return UnreadItemBrush;

        return NormalItemBrush;
    }

    private void RefreshTargetVisuals()
    {
        RefreshListVisuals(FriendsList);
        RefreshListVisuals(GroupsList);
    }

    /// <summary>
    /// Restyles the existing items in place rather than rebuilding the list, so the list's current
    /// selection and contents are kept. Items without a ChatTarget tag, such as placeholders, are
    /// skipped.
    /// </summary>
    private void RefreshListVisuals(ListBox listBox)
    {
        foreach (var item in listBox.Items.OfType<ListBoxItem>())
        {
            if (item.Tag is not ChatTarget target)
                continue;

            item.Background = GetTargetBrush(target);
            item.Foreground = target.IsOnline ? OnlineFriendBrush : NormalTextBrush;
            item.FontWeight = target.IsOnline ? FontWeights.Bold : FontWeights.Normal;

            item.ToolTip = DebugCheckBox.IsChecked == true
                ? $"{target.Type}: {target.Id}"
                : target.DisplayName;
        }
    }

    /// <summary>
    /// Records the target in _recentTargets, creates its tab if needed, and refreshes its header
    /// and colours.
    /// </summary>
    private void EnsureConversationTab(ChatTarget target, bool unread)
    {
        // This runs before the closed-tab check, so even a target whose tab stays closed is still
        // recorded.
        _recentTargets[target.Key] = target;

        // Immutable / always-kept tabs.
        switch (target.Type)
        {
            // Contacts and Local tabs are always created or updated, whatever the persistent
            // closed state.
            case ChatTargetType.Contacts:
            case ChatTargetType.Local:
                break;

            default:
                // For other targets the closed state only blocks creating a new tab; a tab that
                // already exists keeps being updated.
                if (!_conversationTabItems.ContainsKey(target.Key) &&
                    IsConversationTabPersistentlyClosed(target.Key))
                {
                    return;
                }
                break;
        }

        if (!_conversationTabItems.TryGetValue(target.Key, out var item))
        {
            item = new ListBoxItem
            {
                Tag = target
            };

            _conversationTabItems[target.Key] = item;
            ConversationTabs.Items.Add(item);
        }

        // The header is rebuilt on every call so the unread marker follows the current flag.
        item.Content = BuildConversationTabHeader(target, unread);

        // The index is saved on every call, for new and existing tabs alike.
        SaveConversationTargetIndex(target);

        // Selected styling wins over unread and returns early, so the unread colours below never
        // apply to the selected tab.
        if (_selectedTarget != null &&
            _selectedTarget.Key.Equals(target.Key, StringComparison.OrdinalIgnoreCase))
        {
            item.Background = new SolidColorBrush(Color.FromRgb(40, 105, 130));
            item.Foreground = System.Windows.Media.Brushes.White;
            item.FontWeight = FontWeights.Bold;
            return;
        }

        // Unread tabs get a dark red background with bold orange text.
        if (unread)
        {
            item.Background = new SolidColorBrush(Color.FromRgb(95, 32, 42));
            item.Foreground = new SolidColorBrush(Color.FromRgb(255, 120, 80));
            item.FontWeight = FontWeights.Bold;
            return;
        }

        item.Background = System.Windows.Media.Brushes.Transparent;
        item.Foreground = NormalTextBrush;

        item.Background = System.Windows.Media.Brushes.Transparent;
        item.FontWeight = FontWeights.Normal;
    }

    private string BuildConversationTabHeader(ChatTarget target, bool unread)
    {
        // For example, an unread target named "Bob" gets the header "✉ Bob", and a read one just
        // "Bob".
        return (unread ? "✉ " : "") + target.DisplayName;
    }

    /// <summary>
    /// Makes sure the tab exists, then selects it in code. If the target's tab is persistently
    /// closed, no tab is created and the lookup below returns.
    /// </summary>
    private void SelectConversationTab(ChatTarget target)
    {
        EnsureConversationTab(target, unread: false);

        if (!_conversationTabItems.TryGetValue(target.Key, out var item))
            return;

        // The flag makes ConversationTabs_SelectionChanged ignore this selection so SelectTarget
        // is not called again from here.
        _suppressConversationTabSelection = true;
        ConversationTabs.SelectedItem = item;
        item.IsSelected = true;
        _suppressConversationTabSelection = false;
    }

    private void RefreshConversationTabVisuals()
    {
        // Each target here is already a key, so EnsureConversationTab only restyles and never adds
        // to the dictionary being enumerated.
        foreach (var kvp in _conversationTabItems)
        {
            if (kvp.Value.Tag is not ChatTarget target)
                continue;

            EnsureConversationTab(target, target.HasUnread);
        }
    }

    private void ConversationTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressConversationTabSelection)
            return;

        // SelectionChanged is a routed event, so this ignores selection changes that bubble up
        // from controls inside the tabs.
        if (e.Source != ConversationTabs)
            return;

        if (ConversationTabs.SelectedItem is not ListBoxItem item)
            return;

        if (item.Tag is not ChatTarget target)
            return;

        SelectTarget(target);
    }

    /// <summary>
    /// Single-clicking in the Friends or Groups list only updates the party chat button; opening a
    /// conversation from those lists needs a double-click. Other lists that reach the end go to
    /// SelectTarget.
    /// </summary>
    private void TargetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ListBox clickedList)
            return;

        // Runs before the early returns so the button state follows deselection too.
        UpdatePartyChatButtonState();

        if (clickedList.SelectedItem is not ListBoxItem item)
            return;

        if (item.Tag is not ChatTarget target)
            return;

        // Friends are an action searchbox now, not a conversation source.
        if (clickedList == FriendsList)
            return;

        if (clickedList == GroupsList)
            return;

        SelectTarget(target);
    }

    /// <summary>
    /// With Ctrl held, a click toggles the clicked item's selection, and marking the event handled
    /// keeps the ListBox's own click handling from running. Without Ctrl the normal selection
    /// applies.
    /// </summary>
    private void FriendsList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            return;

        // The ListBoxItem is looked up from the clicked element, which may be text or another part
        // inside the item.
        var item = FindVisualParent<ListBoxItem>(e.OriginalSource as DependencyObject);

        if (item is null || !item.IsEnabled)
            return;

        // Manual Ctrl multi-select behavior for ListBoxItems.
        item.IsSelected = !item.IsSelected;
        e.Handled = true;

        UpdatePartyChatButtonState();
    }

    /// <summary>
    /// Double-clicking an enabled friend item opens that friend's conversation; other items and
    /// placeholders are ignored.
    /// </summary>
    private void FriendsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var item = FindVisualParent<ListBoxItem>(e.OriginalSource as DependencyObject);

        if (item is null || !item.IsEnabled)
            return;

        if (item.Tag is not ChatTarget target)
            return;

        if (target.Type != ChatTargetType.Friend)
            return;

        SelectTarget(target);
        e.Handled = true;
    }

    private void GroupsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var item = FindVisualParent<ListBoxItem>(e.OriginalSource as DependencyObject);

        if (item is null || !item.IsEnabled)
            return;

        if (item.Tag is not ChatTarget target)
            return;

        if (target.Type != ChatTargetType.Group)
            return;

        // Explicitly selecting the group from Groups manager should reopen
        // that group tab even if the user previously closed it.
        _closedGroupConversationKeys.Remove(target.Key);

        // This runs after the closed key is removed, so the group's tab can be shown again.
        SelectTarget(target);
        e.Handled = true;
    }

    /// <summary>
    /// Exactly one friend selected in the list wins. With none or several selected, the current
    /// conversation is used if it is a friend; for example, two Ctrl-selected friends while
    /// chatting with a friend target yields that chat's friend.
    /// </summary>
    private ChatTarget? GetSingleSelectedFriendTarget()
    {
        var targets = FriendsList.SelectedItems
            .OfType<ListBoxItem>()
            .Select(x => x.Tag)
            .OfType<ChatTarget>()
            .Where(x => x.Type == ChatTargetType.Friend)
            .ToList();

        if (targets.Count == 1)
            return targets[0];

        if (_selectedTarget?.Type == ChatTargetType.Friend)
            return _selectedTarget;

        return null;
    }

    /// <summary>
    /// Uses the group list's single selection first, and otherwise the current conversation if it
    /// is a group.
    /// </summary>
    private ChatTarget? GetSingleSelectedGroupTarget()
    {
        if (GroupsList.SelectedItem is ListBoxItem item &&
            item.Tag is ChatTarget target &&
            target.Type == ChatTargetType.Group)
        {
            return target;
        }

        if (_selectedTarget?.Type == ChatTargetType.Group)
            return _selectedTarget;

        return null;
    }

    /// <summary>
    /// As an async void handler it catches every exception itself, so failures become status lines.
    /// The result message is always shown, and the confirmation line is added only on success.
    /// </summary>
    private async void SendTeleportButton_Click(object sender, RoutedEventArgs e)
    {
        var target = GetSingleSelectedFriendTarget();

        if (target is null)
        {
            AddVisibleStatusLine("[teleport] Select one friend first, then Send TP.");
            return;
        }

        try
        {
            var result = await _session.SendTeleportOfferAsync(
                target.Id,
                "Quick SL teleport offer"
            );

            AddVisibleStatusLine(result.Message);

            if (result.Success)
            {
                AddVisibleStatusLine(
                    $"[teleport] Teleport offer confirmation: sent to {target.DisplayName}."
                );
            }
        }
        catch (Exception ex)
        {
            AddVisibleStatusLine("[teleport] Send TP failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Same flow as sending a teleport, but it also passes the friend's display name to the session
    /// call.
    /// </summary>
    private async void RequestTeleportButton_Click(object sender, RoutedEventArgs e)
    {
        var target = GetSingleSelectedFriendTarget();

        if (target is null)
        {
            AddVisibleStatusLine("[teleport] Select one friend first, then Request TP.");
            return;
        }

        try
        {
            var result = await _session.RequestTeleportFromFriendAsync(
                target.Id,
                target.DisplayName
            );

            AddVisibleStatusLine(result.Message);

            if (result.Success)
            {
                AddVisibleStatusLine(
                    $"[teleport] Request Teleport confirmation: request sent to {target.DisplayName}."
                );
            }
        }
        catch (Exception ex)
        {
            AddVisibleStatusLine("[teleport] Request TP failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Asks for a subject and body for the chosen group's notice and sends them trimmed, with the
    /// four remaining arguments passed as empty strings.
    /// </summary>
    private async void GroupNoticeButton_Click(object sender, RoutedEventArgs e)
    {
        var group = GetSingleSelectedGroupTarget();

        if (group is null)
        {
            AddVisibleStatusLine("[group-notice] Select one group first.");
            return;
        }

        var draft = ShowGroupNoticeDraftDialog(group.DisplayName);

        // A null draft means the dialog was cancelled, so nothing is sent.
        if (draft is null)
            return;

        try
        {
            var result = await _session.SendGroupNoticeAsync(
                group.Id,
                draft.Subject.Trim(),
                draft.Body.Trim(),
                "",
                "",
                "",
                ""
            );

            AddVisibleStatusLine(result.Message);

            // On failure, a second explanatory status line follows the result message.
            if (!result.Success)
            {
                AddVisibleStatusLine(
                    "[group-notice] Real group-origin notice send is not wired yet. " +
                    "The old self-origin IM fallback is disabled so Quick SL does not lie about sending a group notice."
                );
            }
        }
        catch (Exception ex)
        {
            AddVisibleStatusLine("[group-notice] Send failed: " + ex.Message);
        }
    }
}
