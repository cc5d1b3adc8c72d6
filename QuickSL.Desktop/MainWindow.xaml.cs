/*
 * Code-behind for the main chat window, which routes button clicks to one shared session object
 * and, in the constructor, subscribes to the session's status, chat, balance, money and inventory
 * events. Per-conversation state sits in case-insensitive dictionaries and sets keyed by the
 * target's key, and tab colours come from the selected target and each tab's "unread" tag. A theme
 * is applied in one pass: application-level brushes are replaced, named controls get local
 * backgrounds and foregrounds, every TextBlock, CheckBox and Button in the visual tree is
 * recoloured, and then tabs and friend and group lists are refreshed. The theme name is saved to a
 * file and applied again once the window loads. Radar scans run once when switched on, then on a
 * 60-second timer until switched off.
 */
using Microsoft.Win32;
using QuickSL.Core;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace QuickSL.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The key the core raises nearby chat under; status lines are kept under their own key, which
    /// is never written to disk.
    /// </summary>
    private const string LocalKey = "local:local";
    private const string StatusKey = "status:status";

    /// <summary>
    /// The one session every handler here talks to; it is also handed to each InventoryWindow.
    /// </summary>
    private readonly QuickSlSession _session = new();
    private readonly QuickSlPaletteSettings _settings = new();

    /// <summary>
    /// Maps a conversation key to its tab item; the OrdinalIgnoreCase comparer, shared by the
    /// dictionaries and sets below, makes keys that differ only in letter case land on one entry.
    /// </summary>
    private readonly Dictionary<string, ListBoxItem> _conversationTabItems = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ChatTarget> _recentTargets = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<string>> _conversationLines = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _historyLoadedCounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _lastSentByConversation = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// CloseConversationButton_Click adds a group's key here when its tab is closed, instead of
    /// marking the tab closed as it does for other conversations.
    /// </summary>
    private readonly HashSet<string> _closedGroupConversationKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cleared by both StartRadar and StopRadar, so each radar session starts with an empty set.
    /// </summary>
    private readonly HashSet<string> _radarKnownNearbyAvatars = new(StringComparer.OrdinalIgnoreCase);

    private ChatTarget? _selectedTarget;
    private bool _suppressConversationTabSelection;
    private bool _radarActive;
    /// <summary>
    /// Starts true and is passed to UpdateContactsModeButtonState after each theme change, so the
    /// mode button keeps its state across themes.
    /// </summary>
    private bool _friendsModeActive = true;
    /// <summary>
    /// Replaced by each theme and used as the foreground of every conversation tab in
    /// RefreshConversationTabBrushes.
    /// </summary>
    private Brush _themeTextBrush = NormalTextBrush;
    private Brush _themeMutedTextBrush = new SolidColorBrush(Color.FromRgb(150, 165, 175));

    /// <summary>
    /// Ticks every 60 seconds on the dispatcher of the thread that created it. StartRadar starts it
    /// after the first immediate scan, and StopRadar stops it.
    /// </summary>
    private readonly DispatcherTimer _radarTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// The one inventory window open at a time; its Closed handler sets this back to null, so the
    /// next click builds a new window.
    /// </summary>
    private InventoryWindow? _inventoryWindow;

    /// <summary>
    /// The trusted-device hash from the last verified login, sent with the next login so the grid
    /// can skip the verification code.
    /// </summary>
    private string? _savedMfaHash;

    private DateTime _lastSuppressedLocalSoundStatusUtc;
    private DateTime _lastLocalObjectSoundUtc;
    private DateTime _lastLocalAvatarSoundUtc;

    /// <summary>
    /// InitializeComponent must run first because everything after it reaches named controls;
    /// session events are wired before the first tabs are built.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        _session.StatusChanged += OnStatusChanged;
        _session.InstantMessageReceivedDetailed += OnInstantMessageReceivedDetailed;
        _session.LocalChatReceivedDetailed += OnLocalChatReceivedDetailed;
        _session.BalanceChanged += OnBalanceChanged;
        _session.MoneyReceivedDetailed += OnMoneyReceivedDetailed;
        _session.InventoryConversationLine += OnInventoryConversationLine;
        _radarTimer.Tick += RadarTimer_Tick;

        // The Contacts tab is added without the unread highlight before Nearby Chat is selected,
        // so both tabs exist and Nearby Chat starts selected.
        EnsureConversationTab(new ChatTarget(ChatTargetType.Contacts, "contacts", "Contacts"), unread: false);
        SelectTarget(new ChatTarget(ChatTargetType.Local, "local", "Nearby Chat"));
        SetLoginUiBusy(false);
        LoadUserSettings();

        // Themes colour the visual tree, which exists only once the window is loaded.
        Loaded += (_, _) => ApplySavedTheme();
    }

    /// <summary>
    /// Sets the dark theme's fixed light text colour as a local foreground on the named inputs,
    /// lists and titles and on every button in the window; any exception is swallowed.
    /// </summary>
    private void ResetTextForDarkTheme()
    {
        var text = BrushFrom(Color.FromRgb(232, 240, 247));
        try
        {
            UsernameBox.Foreground = text;
            PasswordBox.Foreground = text;
            MessageBox.Foreground = text;
            ChatFeed.Foreground = text;
            ConversationTabs.Foreground = text;
            FriendsList.Foreground = text;
            GroupsList.Foreground = text;
            FriendSearchBox.Foreground = text;
            GroupSearchBox.Foreground = text;
            CurrentTargetText.Foreground = text;
            ConversationTitle.Foreground = text;
            SetButtonTextColors(this, text);
        }
        catch { }
    }

    /// <summary>
    /// Restores full window opacity and the default font weights of the balance and status texts,
    /// the state both theme methods start from.
    /// </summary>
    private void ResetThemeVisualOverrides()
    {
        try
        {
            Opacity = 1.0;
            TopBalanceText.FontWeight = FontWeights.SemiBold;
            HeaderStatusText.FontWeight = FontWeights.Normal;
            StatusText.FontWeight = FontWeights.Normal;
        }
        catch { }
    }

    /// <summary>
    /// Passes seven colours in ApplyLightTheme's order: root, panel, field, selected, unread,
    /// online and accent.
    /// </summary>
    private void LightPastelThemeButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyLightTheme("Light Pastel",
            Color.FromRgb(235, 238, 246), Color.FromRgb(248, 244, 250), Color.FromRgb(255, 252, 255),
            Color.FromRgb(206, 184, 226), Color.FromRgb(230, 204, 220), Color.FromRgb(70, 90, 130),
            Color.FromRgb(144, 96, 176));
        // The saved string must match the case label in ApplySavedTheme exactly, or the next start
        // falls back to the dark theme.
        SaveThemeName("Light Pastel");
    }

    private void LightDuskThemeButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyLightTheme("Light Dusk",
            Color.FromRgb(238, 229, 222), Color.FromRgb(248, 238, 230), Color.FromRgb(255, 248, 240),
            Color.FromRgb(216, 164, 132), Color.FromRgb(218, 188, 206), Color.FromRgb(112, 70, 100),
            Color.FromRgb(176, 84, 64));
        SaveThemeName("Light Dusk");
    }

    private void DarkThemeButton_Click(object sender, RoutedEventArgs e)
    {
        // The dark theme takes only selected, unread, online and accent colours; every background
        // is blended from fixed dark bases.
        ApplyTheme("Dark",
            Color.FromRgb(42, 118, 140), Color.FromRgb(38, 78, 96), Color.FromRgb(128, 247, 255),
            Color.FromRgb(128, 247, 255));
        SaveThemeName("Dark");
    }

    /// <summary>
    /// Applies the theme named in ThemeSettingsPath; a missing or unknown name gives the dark
    /// theme.
    /// </summary>
    private void ApplySavedTheme()
    {
        // Stays empty when the file is missing or cannot be read, which lands in the default case
        // below.
        var name = "";

        try
        {
            if (File.Exists(ThemeSettingsPath))
                name = File.ReadAllText(ThemeSettingsPath).Trim();
        }
        catch { }

        // A string switch compares ordinally and is case-sensitive, so "light pastel" would give
        // the dark theme.
        switch (name)
        {
            case "Light Pastel":
                LightPastelThemeButton_Click(this, new RoutedEventArgs());
                break;
            case "Light Dusk":
                LightDuskThemeButton_Click(this, new RoutedEventArgs());
                break;
            default:
                DarkThemeButton_Click(this, new RoutedEventArgs());
                break;
        }
    }

    /// <summary>
    /// Any failure is swallowed: the theme is still applied on screen but will not come back on the
    /// next start.
    /// </summary>
    private static void SaveThemeName(string name)
    {
        try
        {
            // Creates the folder first so the write does not fail on the first run.
            Directory.CreateDirectory(SettingsFolder);
            File.WriteAllText(ThemeSettingsPath, name);
        }
        catch { }
    }

    /// <summary>
    /// Replaces the application-level brushes, so every style that reads them through
    /// DynamicResource follows the theme.
    /// </summary>
    private static void UpdateAppThemeResources(params (string Key, Brush Brush)[] resources)
    {
        // Assigning through the indexer replaces an existing key's brush or adds the key if it is
        // missing.
        foreach (var (key, brush) in resources)
            Application.Current.Resources[key] = brush;
    }

    private static SolidColorBrush BrushFrom(Color color)
    {
        return new SolidColorBrush(color);
    }

    /// <summary>
    /// Reads "#RRGGBB" (or any colour text WPF understands); anything unreadable gives the
    /// fallback brush.
    /// </summary>
    private static Brush BrushFromHex(string hex, Brush fallback)
    {
        try
        {
            return BrushFrom((Color)ColorConverter.ConvertFromString(hex));
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Linear mix of two colours: amount 0 gives the first, 1 the second, 0.25 a quarter of the way.
    /// </summary>
    private static Color Blend(Color from, Color to, double amount)
    {
        // Each channel moves from a toward b by amount and is rounded. Mix(200, 100, 0.25) gives
        // 200 - 25 = 175. Callers here pass 0 to 1, which keeps every channel between the two
        // inputs.
        byte Mix(byte a, byte b) => (byte)Math.Round(a + (b - a) * amount);
        return Color.FromRgb(Mix(from.R, to.R), Mix(from.G, to.G), Mix(from.B, to.B));
    }

    /// <summary>
    /// Walks depth first and lazily, yielding each child before its own descendants. Only the
    /// realised visual tree is seen, so template parts that are not yet built are not found.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);

            if (child is T typed)
                yield return typed;

            foreach (var nested in FindVisualChildren<T>(child))
                yield return nested;
        }
    }

    /// <summary>
    /// Chooses by the text present at call time: text containing "Bundled WAV", equal to
    /// "Connected" or starting with "L$ " gets the accent at any size. Otherwise text of 13 or
    /// smaller is muted and larger text gets the main colour. A 12-point label is muted, and "L$
    /// 250" takes the accent. A block whose text changes later keeps the colour it got.
    /// </summary>
    private void SetTextBlockColors(DependencyObject root, Brush textBrush, Brush mutedBrush, Brush accentBrush)
    {
        foreach (var block in FindVisualChildren<TextBlock>(root))
        {
            var text = block.Text ?? "";

            if (text.Contains("Bundled WAV", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("Connected", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("L$ ", StringComparison.OrdinalIgnoreCase))
            {
                block.Foreground = accentBrush;
            }
            else if (block.FontSize <= 13)
            {
                block.Foreground = mutedBrush;
            }
            else
            {
                block.Foreground = textBrush;
            }
        }
    }

    private void SetCheckBoxColors(DependencyObject root, Brush textBrush)
    {
        foreach (var box in FindVisualChildren<CheckBox>(root))
        {
            box.Foreground = textBrush;
        }
    }

    private void SetButtonTextColors(DependencyObject root, Brush textBrush)
    {
        foreach (var button in FindVisualChildren<Button>(root))
        {
            button.Foreground = textBrush;
        }
    }

    /// <summary>
    /// Colours the window now and once more at Background priority, after higher-priority
    /// dispatcher work such as layout has run, so elements realised by then are coloured as well.
    /// </summary>
    private void ForceReadableLightTheme(Brush textBrush, Brush mutedBrush, Brush accentBrush)
    {
        void Apply()
        {
            try
            {
                // SetTextBlockColors walks the whole window, so it can override foregrounds set
                // just before; the named controls are set again after it so they end with the
                // theme text brush, and the balance and status texts with the accent.
                SetTextBlockColors(this, textBrush, mutedBrush, accentBrush);
                SetCheckBoxColors(this, textBrush);
                SetButtonTextColors(this, textBrush);
                UsernameBox.Foreground = textBrush;
                PasswordBox.Foreground = textBrush;
                MessageBox.Foreground = textBrush;
                ChatFeed.Foreground = textBrush;
                ConversationTabs.Foreground = textBrush;
                FriendsList.Foreground = textBrush;
                GroupsList.Foreground = textBrush;
                FriendSearchBox.Foreground = textBrush;
                GroupSearchBox.Foreground = textBrush;
                CurrentTargetText.Foreground = textBrush;
                ConversationTitle.Foreground = textBrush;
                TopBalanceText.Foreground = accentBrush;
                HeaderStatusText.Foreground = accentBrush;
                StatusText.Foreground = accentBrush;
            }
            catch { }
        }

        Apply();
        Dispatcher.BeginInvoke(new Action(Apply), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Light themes use fixed dark text and muted colours, and derive button states by blending the
    /// panel toward the accent at 20, 34 and 48 percent.
    /// </summary>
    private void ApplyLightTheme(string name, Color root, Color panel, Color field, Color selected, Color unread, Color online, Color accent)
    {
        ResetThemeVisualOverrides();
        var text = Color.FromRgb(18, 24, 30);
        var muted = Color.FromRgb(58, 68, 76);
        // With Light Pastel, panel (248,244,250) and accent (144,96,176) at 0.20 give (227.2,
        // 214.4, 235.2), which rounds to (227,214,235).
        var button = Blend(panel, accent, 0.20);
        var hover = Blend(panel, accent, 0.34);
        var pressed = Blend(panel, accent, 0.48);

        SelectedItemBrush = BrushFrom(selected);
        UnreadItemBrush = BrushFrom(unread);
        OnlineFriendBrush = BrushFrom(online);
        // Unselected tabs use the panel darkened 5 percent toward black.
        NormalItemBrush = BrushFrom(Blend(panel, Color.FromRgb(0, 0, 0), 0.05));
        NormalTextBrush = BrushFrom(text);
        _themeTextBrush = BrushFrom(text); _themeMutedTextBrush = BrushFrom(muted);

        var rootBrush = BrushFrom(root);
        var panelBrush = BrushFrom(panel);
        var fieldBrush = BrushFrom(field);
        var accentBrush = BrushFrom(accent);
        var textBrush = BrushFrom(text);
        var mutedBrush = BrushFrom(muted);
        var buttonBrush = BrushFrom(button);
        var hoverBrush = BrushFrom(hover);
        var pressedBrush = BrushFrom(pressed);

        // The resource update has its own try, so a failure there does not stop the direct control
        // colouring below.
        try
        {
            UpdateAppThemeResources(
                ("ThemeRootBackgroundBrush", rootBrush),
                ("ThemePanelBackgroundBrush", panelBrush),
                ("ThemeButtonBackgroundBrush", buttonBrush),
                ("ThemeButtonHoverBrush", hoverBrush),
                ("ThemeButtonPressedBrush", pressedBrush),
                ("ThemeFieldBackgroundBrush", fieldBrush),
                ("ThemeListBackgroundBrush", fieldBrush),
                ("ThemeAccentBrush", accentBrush),
                ("ThemeSelectedBrush", SelectedItemBrush),
                ("ThemeUnreadBrush", UnreadItemBrush),
                ("ThemeTextBrush", _themeTextBrush),
                ("ThemeMutedTextBrush", _themeMutedTextBrush)
            );
        }
        catch { }

        // Fields, lists and search boxes all share the field brush here; the title bar gets the
        // panel blended 14 percent toward the accent.
        try
        {
            Background = rootBrush;
            RootGrid.Background = rootBrush;
            RootChrome.Background = rootBrush;
            RootChrome.BorderBrush = Brushes.Transparent;
            RootChrome.BorderThickness = new Thickness(0);
            TitleChrome.Background = BrushFrom(Blend(panel, accent, 0.14));
            LoginPanelChrome.Background = panelBrush;
            ConversationPanelChrome.Background = panelBrush;
            MainPanelChrome.Background = panelBrush;
            InputPanelChrome.Background = panelBrush;
            SettingsPanel.Background = panelBrush;
            UsernameBox.Background = fieldBrush;
            PasswordBox.Background = fieldBrush;
            MessageBox.Background = fieldBrush;
            ChatFeed.Background = fieldBrush;
            ConversationTabs.Background = fieldBrush;
            FriendsList.Background = fieldBrush;
            GroupsList.Background = fieldBrush;
            FriendSearchBox.Background = fieldBrush;
            GroupSearchBox.Background = fieldBrush;

            UsernameBox.Foreground = textBrush;
            PasswordBox.Foreground = textBrush;
            MessageBox.Foreground = textBrush;
            ChatFeed.Foreground = textBrush;
            ConversationTabs.Foreground = textBrush;
            FriendsList.Foreground = textBrush;
            GroupsList.Foreground = textBrush;
            FriendSearchBox.Foreground = textBrush;
            GroupSearchBox.Foreground = textBrush;
            TopBalanceText.Foreground = accentBrush;
            HeaderStatusText.Foreground = accentBrush;
            StatusText.Foreground = accentBrush;
            CurrentTargetText.Foreground = textBrush;
            ConversationTitle.Foreground = textBrush;
            // Runs after the named controls are set; ForceReadableLightTheme then sets them again
            // so they end with the text brush.
            SetTextBlockColors(this, textBrush, mutedBrush, accentBrush);
            SetCheckBoxColors(this, textBrush);
            SetButtonTextColors(this, textBrush);
            ForceReadableLightTheme(textBrush, mutedBrush, accentBrush);
        }
        catch { }

        // Tabs and friend and group lists are rebuilt after the new item brushes are set, so their
        // items pick up this theme's colours.
        RefreshConversationTabBrushes();
        UpdateContactsModeButtonState(_friendsModeActive);
        try { RefreshFriends(); RefreshGroups(); } catch { }
        AddVisibleStatusLine("[status] Theme applied: " + name);
    }

    /// <summary>
    /// Dark backgrounds are built from fixed near-black bases blended 4 to 22 percent toward the
    /// accent; unlike the light themes, there is no deferred second colouring pass.
    /// </summary>
    private void ApplyTheme(string name, Color selected, Color unread, Color online, Color accent)
    {
        ResetThemeVisualOverrides();
        // Light themes set dark foregrounds as local values on these controls and on every button;
        // a dark theme does not set them again, so they are reset to light text here first.
        ResetTextForDarkTheme();
        // Text blocks and check boxes are recoloured with the fixed light and muted colours plus
        // this theme's accent before any brush below is built.
        SetTextBlockColors(this,
            BrushFrom(Color.FromRgb(232, 240, 247)),
            BrushFrom(Color.FromRgb(150, 165, 175)),
            BrushFrom(accent));

        SetCheckBoxColors(this,
            BrushFrom(Color.FromRgb(232, 240, 247)));
        // For Dark, accent (128,247,255) at 0.05 turns the base (7,13,18) into (13.05, 24.7,
        // 29.85), which rounds to (13,25,30).
        var root = Blend(Color.FromRgb(7, 13, 18), accent, 0.05);
        var panel = Blend(Color.FromRgb(17, 28, 36), accent, 0.08);
        var field = Blend(Color.FromRgb(13, 23, 30), accent, 0.10);
        var textured = Blend(Color.FromRgb(8, 16, 21), accent, 0.06);
        var button = Blend(Color.FromRgb(24, 37, 46), accent, 0.18);
        var hover = Blend(Color.FromRgb(37, 64, 77), accent, 0.22);
        // Pressed is blended from the already tinted button colour, not from a fixed base.
        var pressed = Blend(button, accent, 0.38);

        // The selected colour is softened by mixing 35 percent of it into the button colour rather
        // than being used as is.
        SelectedItemBrush = BrushFrom(Blend(button, selected, 0.35));
        UnreadItemBrush = BrushFrom(unread);
        OnlineFriendBrush = BrushFrom(online);
        NormalItemBrush = BrushFrom(Blend(Color.FromRgb(16, 20, 24), accent, 0.04));
        NormalTextBrush = BrushFrom(Color.FromRgb(232, 240, 247));
        _themeTextBrush = NormalTextBrush; _themeMutedTextBrush = BrushFrom(Color.FromRgb(150, 165, 175));

        var rootBrush = BrushFrom(root);
        var panelBrush = BrushFrom(panel);
        var fieldBrush = BrushFrom(field);
        var texturedBrush = BrushFrom(textured);
        var buttonBrush = BrushFrom(button);
        var hoverBrush = BrushFrom(hover);
        var pressedBrush = BrushFrom(pressed);
        var accentBrush = BrushFrom(accent);

        try
        {
            // Fields and lists take the textured brush in this theme; fieldBrush is used only for
            // the title bar.
            UpdateAppThemeResources(
                ("ThemeRootBackgroundBrush", rootBrush),
                ("ThemePanelBackgroundBrush", panelBrush),
                ("ThemeButtonBackgroundBrush", buttonBrush),
                ("ThemeButtonHoverBrush", hoverBrush),
                ("ThemeButtonPressedBrush", pressedBrush),
                ("ThemeFieldBackgroundBrush", texturedBrush),
                ("ThemeListBackgroundBrush", texturedBrush),
                ("ThemeAccentBrush", accentBrush),
                ("ThemeSelectedBrush", SelectedItemBrush),
                ("ThemeUnreadBrush", UnreadItemBrush),
                ("ThemeTextBrush", _themeTextBrush),
                ("ThemeMutedTextBrush", _themeMutedTextBrush)
            );
        }
        catch { }

        try
        {
            Background = rootBrush;
            RootGrid.Background = rootBrush;
            RootChrome.Background = rootBrush;
            RootChrome.BorderBrush = Brushes.Transparent;
            RootChrome.BorderThickness = new Thickness(0);
            TitleChrome.Background = fieldBrush;
            LoginPanelChrome.Background = panelBrush;
            ConversationPanelChrome.Background = panelBrush;
            MainPanelChrome.Background = panelBrush;
            InputPanelChrome.Background = panelBrush;
            // The settings panel gets its own base, slightly lighter than the other panels.
            SettingsPanel.Background = BrushFrom(Blend(Color.FromRgb(16, 26, 33), accent, 0.10));
            UsernameBox.Background = texturedBrush;
            PasswordBox.Background = texturedBrush;
            MessageBox.Background = texturedBrush;
            ChatFeed.Background = texturedBrush;
            ConversationTabs.Background = texturedBrush;
            FriendsList.Background = texturedBrush;
            GroupsList.Background = texturedBrush;
            FriendSearchBox.Background = texturedBrush;
            GroupSearchBox.Background = texturedBrush;
            TopBalanceText.Foreground = accentBrush;
            HeaderStatusText.Foreground = accentBrush;
            StatusText.Foreground = accentBrush;
        }
        catch { }

        RefreshConversationTabBrushes();
        UpdateContactsModeButtonState(_friendsModeActive);
        try { RefreshFriends(); RefreshGroups(); } catch { }
        AddVisibleStatusLine("[status] Theme applied: " + name);
    }

    /// <summary>
    /// Chooses in order: the selected conversation, then tabs whose Tag is "unread" (any case),
    /// then all others; only the first two are bold.
    /// </summary>
    private void RefreshConversationTabBrushes()
    {
        foreach (var pair in _conversationTabItems)
        {
            var key = pair.Key;
            var item = pair.Value;

            if (_selectedTarget is not null && _selectedTarget.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                item.Background = SelectedItemBrush;
                item.Foreground = _themeTextBrush;
                item.FontWeight = FontWeights.Bold;
            }
            else if (item.Tag is string tag && tag.Equals("unread", StringComparison.OrdinalIgnoreCase))
            {
                item.Background = UnreadItemBrush;
                item.Foreground = _themeTextBrush;
                item.FontWeight = FontWeights.Bold;
            }
            else
            {
                item.Background = NormalItemBrush;
                item.Foreground = _themeTextBrush;
                item.FontWeight = FontWeights.Normal;
            }
        }
    }

    /// <summary>
    /// A visible inventory window is brought forward instead of opening a second one; any exception
    /// becomes a status line.
    /// </summary>
    private void InventoryButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_inventoryWindow is not null && _inventoryWindow.IsVisible)
            {
                _inventoryWindow.Activate();
                return;
            }

            _inventoryWindow = new InventoryWindow(_session)
            {
                Owner = this
            };

            _inventoryWindow.Closed += (_, _) => _inventoryWindow = null;
            _inventoryWindow.Show();
        }
        catch (Exception ex)
        {
            AddVisibleStatusLine("[error] Could not open inventory: " + ex.Message);
        }
    }
    /// <summary>
    /// Needs a logged-in session and a Yes in the warning box; the button is disabled while the
    /// fetch is awaited.
    /// </summary>
    private async void FetchLegacyInventoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_session.IsLoggedIn)
        {
            AddVisibleStatusLine("[status] Login before using legacy inventory fetch. Even haunted fallback doors need a session.");
            return;
        }

        var answer = System.Windows.MessageBox.Show(
            "Legacy LibreMetaverse inventory fetch is slower and may not match official Second Life/AIS locations. It is meant for diagnostics or recovery only. Run it anyway?",
            "Quick SL Legacy Inventory",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (answer != MessageBoxResult.Yes)
            return;

        try
        {
            FetchLegacyInventoryButton.IsEnabled = false;
            AddVisibleStatusLine("[status] Legacy inventory fetch started. This is advanced fallback data and will not replace the AIS tree.");
            var results = await _session.FetchInventoryRecursiveAsync();
            // The n0 format groups thousands, so 12345 entries reads as "12,345" in an English
            // culture.
            AddVisibleStatusLine($"[status] Legacy inventory fetch finished: {results.Count:n0} entries found. AIS remains the normal inventory source.");
        }
        catch (Exception ex)
        {
            AddVisibleStatusLine("[error] Legacy inventory fetch failed: " + ex.Message);
        }
        finally
        {
            // Re-enabled only if the session is still logged in when the fetch ends, whether it
            // succeeded or failed.
            FetchLegacyInventoryButton.IsEnabled = _session.IsLoggedIn;
        }
    }

    /// <summary>
    /// Scrolls by the raw wheel delta: at offset 300, one notch up (Delta 120) moves to 180.
    /// Marking the tunnelling event handled keeps nested controls from taking the wheel.
    /// </summary>
    private void SettingsScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
            return;

        scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    private void OpenChatHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Created first so the shell has a folder to open; UseShellExecute hands the folder
            // path to the system's default handler.
            Directory.CreateDirectory(ChatHistoryFolder);
            Process.Start(new ProcessStartInfo
            {
                FileName = ChatHistoryFolder,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AddVisibleStatusLine("[error] Could not open chat history folder: " + ex.Message);
        }
    }

    /// <summary>
    /// Opening settings hides both the chat and contacts panels; closing it shows chat only, and
    /// contacts stays collapsed.
    /// </summary>
    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        SettingsPanel.Visibility = SettingsPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (SettingsPanel.Visibility == Visibility.Visible)
        {
            ChatPanel.Visibility = Visibility.Collapsed;
            ContactsPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            ChatPanel.Visibility = Visibility.Visible;
        }
    }
    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleMaximize();
    }

    private void ToggleMaximize()
    {
        // Any state other than maximised, minimised included, becomes maximised.
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Paying works only for a Friend target, or for a RecentIm whose id starts with "friend:". The
    /// prefix is stripped, so "friend:abc" pays "abc".
    /// </summary>
    private async void PayButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTarget is null)
        {
            AddVisibleStatusLine("[status] Select a friend IM before paying.");
            return;
        }

        // Id, name and key are copied before the dialog and the await, so a selection change
        // during either does not redirect the payment.
        var avatarId = _selectedTarget.Id;
        var targetName = _selectedTarget.DisplayName;
        var payeeKey = _selectedTarget.Key;

        if (_selectedTarget.Type == ChatTargetType.RecentIm &&
            avatarId.StartsWith("friend:", StringComparison.OrdinalIgnoreCase))
        {
            avatarId = avatarId["friend:".Length..];
        }
        else if (_selectedTarget.Type != ChatTargetType.Friend)
        {
            AddVisibleStatusLine("[status] PAY is available for friend IMs only.");
            return;
        }

        var dialog = new PayWindow(targetName)
        {
            Owner = this
        };

        // ShowDialog gives false or null on cancel; GetValueOrDefault turns null into false, so
        // either ends here.
        if (!dialog.ShowDialog().GetValueOrDefault())
            return;

        try
        {
            await _session.PayAvatarAsync(avatarId, dialog.Amount, dialog.Description);
            var confirmation = $"[{DateTime.Now:T}] Paid {targetName} L$ {dialog.Amount}";
            // The payee's key is read before the await, so the line goes to the payee's
            // conversation even if the selection changed while the payment was pending, and
            // ChatFeed shows it only while that conversation is selected.
            AddLineToConversationAndVisible(payeeKey, confirmation);
            // The balance text is updated at once from the session, and a fresh balance is then
            // requested.
            TopBalanceText.Text = _session.GetBalanceText();
            _session.RequestBalanceUpdate();
            PlayPaySound();
        }
        catch (Exception ex)
        {
            AddVisibleStatusLine("[error] Pay failed: " + ex.Message);
        }
    }
    /// <summary>
    /// Nearby Chat and Radar cannot be closed. The tab is removed while _selectedTarget still holds
    /// the closed key, and only then is Nearby Chat selected.
    /// </summary>
    private void CloseConversationButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTarget is null)
            return;

        if (_selectedTarget.Type == ChatTargetType.Local||_selectedTarget.Type==ChatTargetType.Radar)
            return;

        if (IsGroupTarget(_selectedTarget))
        {
            // Groups are recorded in the closed-group set, while other conversations go through
            // MarkConversationTabClosed; both are taken out of the target index.
            _closedGroupConversationKeys.Add(_selectedTarget.Key);
            RemoveConversationTargetFromIndex(_selectedTarget.Key);
        }
        else
        {
            MarkConversationTabClosed(_selectedTarget.Key);
            RemoveConversationTargetFromIndex(_selectedTarget.Key);
        }

        if (_conversationTabItems.TryGetValue(_selectedTarget.Key, out var item))
        {
            ConversationTabs.Items.Remove(item);
            _conversationTabItems.Remove(_selectedTarget.Key);
        }

        SelectTarget(new ChatTarget(ChatTargetType.Local, "local", "Nearby Chat"));
    }

    /// <summary>
    /// A login session is required. A disconnected network only produces a warning, and the click
    /// then toggles the radar.
    /// </summary>
    private void RadarButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_session.HasLoginSession)
        {
            AddVisibleStatusLine("[radar] Login first, then Radar can watch nearby avatars.");
            return;
        }

        if (!_session.IsNetworkConnected)
            AddVisibleStatusLine("[radar] Warning: network reports disconnected (" + _session.ConnectionSummary + "). Trying cached/current sim data anyway.");

        if (_radarActive)
        {
            StopRadar(silent: false);
            return;
        }

        StartRadar();
    }

    /// <summary>
    /// The first scan runs at once and announces an empty result; the timer is started afterwards,
    /// so the next scan comes 60 seconds later.
    /// </summary>
    private void StartRadar()
    {
        _radarActive = true;
        _radarKnownNearbyAvatars.Clear();
        RadarButton.Content = "Radar On";
        AddLineToConversationAndVisible(LocalKey, $"[{DateTime.Now:T}] Radar: on. Scanning nearby avatars every 60 seconds.");
        ScanRadarNow(announceEmptyResults: true);
        _radarTimer.Start();
    }

    /// <summary>
    /// silent true drops the "off" line; the button text is reset only when the button field is
    /// set.
    /// </summary>
    private void StopRadar(bool silent)
    {
        _radarTimer.Stop();
        _radarActive = false;
        _radarKnownNearbyAvatars.Clear();
        if (RadarButton is not null)
            RadarButton.Content = "Radar";

        if (!silent)
            AddLineToConversationAndVisible(LocalKey, $"[{DateTime.Now:T}] Radar: off.");
    }

    /// <summary>
    /// Timer scans pass false, so a scan with no avatars adds no line.
    /// </summary>
    private void RadarTimer_Tick(object? sender, EventArgs e)
    {
        ScanRadarNow(announceEmptyResults: false);
    }
}
