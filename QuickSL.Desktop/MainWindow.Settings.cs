/*
 * Defines where per-user settings and chat history are stored, the shared brushes for list item
 * states, a pattern for finding web links in text, and the small records used for user settings,
 * dialog colours, group notice drafts and history targets. Every storage path is built from one
 * root folder, so moving that root moves all of them.
 */
using Microsoft.Win32;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuickSL.Core;

namespace QuickSL.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The root sits under the roaming application data folder of the current user, so each Windows
    /// account has its own settings.
    /// </summary>
    private static readonly string SettingsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "QuickSL");

    private static readonly string ThemeSettingsPath = Path.Combine(SettingsFolder, "theme.txt");
    private static readonly string UserSettingsPath = Path.Combine(SettingsFolder, "user-settings.json");
    private static readonly string ChatHistoryFolder = Path.Combine(SettingsFolder, "chat-history");
    private static readonly string ChatHistoryIndexPath = Path.Combine(ChatHistoryFolder, "conversations.json");
    private static readonly string ClosedConversationTabsPath = Path.Combine(ChatHistoryFolder, "closed-conversation-tabs.json");

    private static Brush NormalItemBrush = new SolidColorBrush(Color.FromRgb(16, 20, 24));
    private static Brush UnreadItemBrush = new SolidColorBrush(Color.FromRgb(38, 78, 96));
    private static Brush SelectedItemBrush = new SolidColorBrush(Color.FromRgb(42, 118, 140));

    private static Brush OnlineFriendBrush = new SolidColorBrush(Color.FromRgb(128, 247, 255));
    private static Brush NormalTextBrush = new SolidColorBrush(Color.FromRgb(232, 240, 247));

    /// <summary>
    /// A match runs from the scheme to the first whitespace, angle bracket or double quote, so
    /// trailing punctuation such as a period or closing parenthesis stays in the match.
    /// </summary>
    private static readonly Regex UrlRegex = new(
        "https?://[^\\s<>\"]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Null, empty or whitespace input returns false. Otherwise the check looks for the text
    /// anywhere in the value, ignoring case, so a longer string that contains it also returns true.
    /// </summary>
    internal static bool LooksLikeNullUuid(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Contains("00000000-0000-0000-0000-000000000000", StringComparison.OrdinalIgnoreCase);
    }

    private sealed record GroupNoticeDraft(string Subject, string Body);

    /// <summary>
    /// Palette of the dialogs built in code, as hex colours; the defaults are the dark theme's
    /// colours.
    /// </summary>
    private sealed record QuickSlPaletteSettings(
        string MutedTextHex = "#96A5AF",
        string AccentHex = "#80F7FF",
        string PanelHex = "#111C24",
        string InputHex = "#0D171E",
        string TextHex = "#E8F0F7",
        string BorderHex = "#264E60",
        string AccentDarkHex = "#2A768C");

    /// <summary>
    /// The defaults describe a first run: no username, and neither the username nor the password
    /// remembered.
    /// </summary>
    private sealed record QuickSlUserSettings(
        string Username = "",
        bool RememberUsername = false,
        bool RememberPassword = false,
        string ProtectedPassword = "");

    private sealed partial record QuickSlHistoryTarget(
        string Key,
        string Type,
        string Id,
        string DisplayName);
}
