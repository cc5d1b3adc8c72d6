/*
 * Holds the model for one conversation target in the chat window, and a code-built modal dialog
 * that drafts a group notice. A target's Key names its conversation; a set IncomingKey overrides
 * the key built from type and id. The dialog themes itself from the settings colours and keeps a
 * live character count of subject plus message. Its Send handler sets a captured flag before
 * closing, and once the blocking ShowDialog returns, that flag alone decides whether a draft is
 * returned.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using QuickSL.Core;
using System.Windows.Interop;
using System.Runtime;

namespace QuickSL.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// One selectable conversation; type and id are fixed at construction, while the display name,
    /// online and unread flags can change on the same instance.
    /// </summary>
    private sealed class ChatTarget
    {
        public ChatTarget(ChatTargetType type, string id, string displayName)
        {
            Type = type;
            Id = id;
            DisplayName = displayName;
        }

        public ChatTargetType Type { get; }
        public string Id { get; }
        /// <summary>
        /// Settable, unlike Id, so a name can be refreshed without changing Key, which never reads
        /// it.
        /// </summary>
        public string DisplayName { get; set; }

        public bool IsOnline { get; set; }
        public bool HasUnread { get; set; }

        /// <summary>
        /// The incoming conversation key, for recent IMs the core routes under a key of their own
        /// ("group-session:", "group-notice:"), so the tab and the stored lines share it.
        /// </summary>
        public string? IncomingKey { get; init; }

        /// <summary>
        /// Falls back to a type prefix plus Id when IncomingKey is null; Status and Radar have no
        /// case and take the default arm, so type Status with id "abc" yields "Status:abc".
        /// </summary>
        public string Key =>
            IncomingKey ?? Type switch
            {
                ChatTargetType.Contacts => "mode:contacts",
                ChatTargetType.RecentIm => "recent:" + Id,
                ChatTargetType.Local => LocalKey,
                ChatTargetType.Friend => "friend:" + Id,
                ChatTargetType.Group => "group:" + Id,
                _ => Type + ":" + Id
            };
    }

    private enum ChatTargetType
    {
        Contacts,
        Friend,
        Group,
        RecentIm,
        Local,
        Status,
        Radar
    }
        
    /// <summary>
    /// Builds and shows a modal dialog for writing a group notice. The window only closes from
    /// Cancel, Escape, or a Send that passes validation; only that Send returns a draft, and every
    /// other close returns null.
    /// </summary>
    private GroupNoticeDraft? ShowGroupNoticeDraftDialog(string groupName)
{
    var dialog = new Window
    {
        Owner = this,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        WindowStyle = WindowStyle.None,
        ResizeMode = ResizeMode.NoResize,
        AllowsTransparency = true,
        Background = Brushes.Transparent,
        Width = 520,
        Height = 390
    };

    // Each colour comes from a settings hex string, with the named brush as fallback.
    var mutedBrush = BrushFromHex(_settings.MutedTextHex, Brushes.Gray);
    var accentBrush = BrushFromHex(_settings.AccentHex, Brushes.Cyan);
    var panelBrush = BrushFromHex(_settings.PanelHex, Brushes.DarkSlateBlue);
    var inputBrush = BrushFromHex(_settings.InputHex, Brushes.Black);
    var textBrush = BrushFromHex(_settings.TextHex, Brushes.White);

    // Stored in the dialog's own resources under shared names, so lookups made from inside the
    // dialog find the current theme colours.
    dialog.Resources["PanelBrush"] = panelBrush;
    dialog.Resources["BorderBrush"] = BrushFromHex(_settings.BorderHex, Brushes.Gray);
    dialog.Resources["TextBrush"] = textBrush;
    dialog.Resources["MutedBrush"] = mutedBrush;
    dialog.Resources["InputBrush"] = inputBrush;
    dialog.Resources["AccentBrush"] = accentBrush;
    dialog.Resources["AccentDarkBrush"] = BrushFromHex(_settings.AccentDarkHex, Brushes.DarkCyan);
    dialog.Resources["AccentTextBrush"] = BrushFromHex("#061018", Brushes.Black);

    var shell = new Border
    {
        Background = panelBrush,
        BorderBrush = BrushFromHex(_settings.BorderHex, Brushes.Gray),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(16),
        Padding = new Thickness(18),
        Child = new StackPanel()
    };

    // The cast is safe because Child was just set to a StackPanel in the initializer.
    var root = (StackPanel)shell.Child;

    var title = new TextBlock
    {
        Text = "Send Group Notice: " + groupName,
        Foreground = textBrush,
        FontSize = 20,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 12)
    };

    root.Children.Add(title);

    root.Children.Add(new TextBlock
    {
        Text = "Subject",
        Foreground = mutedBrush,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 6)
    });

    // Starts with a default subject, so only the message has to be typed before Send passes.
    var subjectBox = new TextBox
    {
        Background = inputBrush,
        Foreground = textBrush,
        BorderBrush = BrushFromHex(_settings.BorderHex, Brushes.Gray),
        BorderThickness = new Thickness(1),
        Padding = new Thickness(10),
        Text = "Quick SL Notice",
        MaxLength = 100,
        Margin = new Thickness(0, 0, 0, 14),
        Style = (Style)FindResource("DarkTextBox")
    };

    root.Children.Add(subjectBox);

    root.Children.Add(new TextBlock
    {
        Text = "Message",
        Foreground = mutedBrush,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 6)
    });

    // AcceptsReturn lets a plain Enter add a new line here, which is why sending from the keyboard
    // needs Ctrl+Enter.
    var bodyBox = new TextBox
    {
        Background = inputBrush,
        Foreground = textBrush,
        BorderBrush = BrushFromHex(_settings.BorderHex, Brushes.Gray),
        BorderThickness = new Thickness(1),
        Padding = new Thickness(10),
        MaxLength = 410,
        Height = 150,
        AcceptsReturn = true,
        AcceptsTab = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Style = (Style)FindResource("DarkTextBox")
    };

    root.Children.Add(bodyBox);

    var countText = new TextBlock
    {
        Text = "Subject + message: 0/510 characters",
        Foreground = mutedBrush,
        FontSize = 12,
        Margin = new Thickness(0, 8, 0, 14)
    };

    root.Children.Add(countText);

    bodyBox.TextChanged += (_, _) => UpdateCount();
    subjectBox.TextChanged += (_, _) => UpdateCount();

    // Counts trimmed lengths, so leading and trailing whitespace does not use up the limit; a
    // 15-character subject and a 500-character message show 515 and turn the text orange-red.
    void UpdateCount()
    {
        var count = subjectBox.Text.Trim().Length + bodyBox.Text.Trim().Length;
        countText.Text = $"Subject + message: {count}/510 characters";
        countText.Foreground = count > 510 ? Brushes.OrangeRed : mutedBrush;
    }

    // The star column takes the spare width and holds Cancel on the left, while the auto column
    // sizes to the Debug box and Send on the right.
    var buttonRow = new Grid();
    buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

    var cancel = new Button
    {
        Content = "Cancel",
        Width = 104,
        Height = 34,
        Style = (Style)FindResource("WindowControl"),
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left
    };

    // Written by the Send handler and read only after ShowDialog returns, so it records whether
    // the dialog closed through a validated Send.
    var accepted = false;

    var send = new Button
    {
        Content = "Send Notice",
        Width = 124,
        Height = 34,
        Style = (Style)FindResource("AccentButton"),
        HorizontalAlignment = System.Windows.HorizontalAlignment.Right
    };

    cancel.Click += (_, _) => dialog.Close();

    send.Click += (_, _) =>
    {
        // Uses the same trimmed measure as the live counter, so the limit shown and the limit
        // enforced agree.
        var combined = subjectBox.Text.Trim().Length + bodyBox.Text.Trim().Length;

        // A field holding only whitespace counts as empty; the warning is owned by the dialog, and
        // the dialog stays open.
        if (string.IsNullOrWhiteSpace(subjectBox.Text) || string.IsNullOrWhiteSpace(bodyBox.Text))
        {
            System.Windows.MessageBox.Show(dialog, "Subject and message are required.", "Group Notice", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (combined > 510)
        {
            System.Windows.MessageBox.Show(dialog, "Subject + message must be 510 characters or less.", "Group Notice", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        accepted = true;
        dialog.Close();
    };

    buttonRow.Children.Add(cancel);

    var rightButtons = new StackPanel
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Right
    };

    // Starts with the same state as the main window's debug box.
    var dialogDebugCheckBox = new CheckBox
    {
        Content = "Debug",
        Foreground = textBrush,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 14, 0),
        IsChecked = DebugCheckBox.IsChecked == true
    };

    rightButtons.Children.Add(dialogDebugCheckBox);
    rightButtons.Children.Add(send);

    Grid.SetColumn(rightButtons, 1);
    buttonRow.Children.Add(rightButtons);

    root.Children.Add(buttonRow);

    dialog.Content = shell;
    // With no window chrome, a left press anywhere on the dialog drags it; DragMove is called only
    // while the button is pressed.
    dialog.MouseLeftButtonDown += (_, e) =>
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            dialog.DragMove();
    };
    dialog.KeyDown += (_, e) =>
    {
        if (e.Key == Key.Escape)
        {
            dialog.Close();
        }
        else if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            send.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
    };

    dialog.ShowDialog();
    // The draft carries the raw, untrimmed text, even though validation measured trimmed lengths.
    return accepted ? new GroupNoticeDraft(subjectBox.Text, bodyBox.Text) : null;
}
}
