/*
 * Handles incoming nearby chat, instant messages, inventory offers and payments for the main
 * window. It turns raw session text into timestamped lines that are stored per conversation and
 * added to the visible ChatFeed only when that conversation is selected. Otherwise the matching
 * tab is marked unread and a notification sound may play. Handlers run their work on the UI thread
 * through Dispatcher.Invoke and clean names and text with CleanDisplayName, FormatNameWithLegacy,
 * CleanIncomingDisplayMessage and ReplaceSecondLifeMentions. They share state in _recentTargets,
 * _lastSentByConversation (used to drop echoes of the user's own sends),
 * _closedGroupConversationKeys and the sound cooldown timestamps. Double-clicking a feed line
 * previews an image link, teleports on a SLURL or opens an http/https link in the shell.
 */
using QuickSL.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Windows.Input;
using Clipboard = System.Windows.Clipboard;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Text.RegularExpressions;
using MessageBox = System.Windows.MessageBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ListBox = System.Windows.Controls.ListBox;
using FlowDocument = System.Windows.Documents.FlowDocument;
using Paragraph = System.Windows.Documents.Paragraph;
using Run = System.Windows.Documents.Run;
using SwClipboard = System.Windows.Clipboard;



namespace QuickSL.Desktop
{
    public partial class MainWindow : Window
    {
        private string ReplaceSecondLifeMentions(string message)
        {
            // Null, empty or whitespace input is returned unchanged, so null stays null instead of
            // reaching Regex.Replace, which throws on null.
            if (string.IsNullOrWhiteSpace(message))
            {
                return message;
            }

            return Regex.Replace(
                message,
                @"secondlife:///app/agent/([0-9a-fA-F-]{36})/mention",
                match =>
                {
                    var id = match.Groups[1].Value;

                    try
                    {
                        var friend = _session.GetFriends()
                            .FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

                        if (friend is not null && !string.IsNullOrWhiteSpace(friend.Name))
                        {
                            return "@" + ToLegacyMention(friend.Name);
                        }
                    }
                    catch
                    {
                    }

                    // The capture group always holds exactly 36 characters by the pattern, so
                    // Substring(0, 8) cannot go out of range.
                    return "@" + id.Substring(0, 8);
                },
                RegexOptions.Compiled);
        }

        /// <summary>
        /// Builds a lowercase legacy handle from a display name. "Jane Doe" gives "jane.doe" and
        /// "Jane Resident" gives "jane". Only the first two words are used, so "A B C" gives "a.b".
        /// A single word has its spaces removed and is lowercased; a blank name becomes "unknown"
        /// via CleanDisplayName.
        /// </summary>
        private static string ToLegacyMention(string name)
        {
            var clean = CleanDisplayName(name);
            var parts = clean.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length >= 2)
            {
                if (parts[1].Equals("Resident", StringComparison.OrdinalIgnoreCase))
                {
                    return parts[0].ToLowerInvariant();
                }

                return parts[0].ToLowerInvariant() + "." + parts[1].ToLowerInvariant();
            }

            return clean.Replace(" ", "").ToLowerInvariant();
        }

        /// <summary>
        /// Trims the message and removes one leading parenthesised tag plus the whitespace after
        /// it. The tag must start with an uppercase letter and hold at most 24 more non-')'
        /// characters. For example, "(Object) hello" becomes "hello", while "(note) hi" is kept
        /// because of the lowercase first letter. Null or whitespace input gives "", so callers
        /// always get a non-null string.
        /// </summary>
        private static string CleanIncomingDisplayMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return "";
            }

            var cleaned = message.Trim();
            cleaned = Regex.Replace(cleaned, @"^\([A-Z][^)]{0,24}\)\s+", "", RegexOptions.Compiled);

            return cleaned.Trim();
        }

        /// <summary>
        /// Removes a "Speaker:" prefix, matched against the trimmed speaker name and ignoring case,
        /// so lines are not shown as "Name: Name: text". Only a prefix with the colon directly
        /// after the name is stripped; "Name : hi" is left as it is.
        /// </summary>
        private static string StripLeadingSpeaker(string message, string speaker)
        {
            if (string.IsNullOrWhiteSpace(message) || string.IsNullOrWhiteSpace(speaker))
            {
                return message;
            }

            var prefix = speaker.Trim() + ":";
            if (message.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return message[prefix.Length..].Trim();
            }

            return message;
        }

        /// <summary>
        /// Returns only the first UrlRegex match. All trailing characters from the set . , ; ) ]
        /// are trimmed, so a match ending in ")." loses both characters. Blank text or no match
        /// gives null.
        /// </summary>
        private static string? ExtractFirstUrl(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            var match = UrlRegex.Match(text);
            if (!match.Success)
            {
                return null;
            }

            return match.Value.TrimEnd('.', ',', ';', ')', ']');
        }

        /// <summary>
        /// Treats a URL as an image if it contains either share-page host path anywhere, or ends in
        /// .png, .jpg, .jpeg, .gif or .webp. The ending test is applied to the whole string, so
        /// "pic.png?x=1" is not treated as an image.
        /// </summary>
        private static bool LooksLikeImageUrl(string url)
        {
            return url.Contains("shots.imagehost.example/share.php", StringComparison.OrdinalIgnoreCase)
                || url.Contains("imagehost.example/share.php", StringComparison.OrdinalIgnoreCase)
                || url.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                || url.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                || url.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
                || url.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
                || url.EndsWith(".webp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Opens the first URL found in the selected feed line's text. The double-click is ignored
        /// when nothing is selected or the text holds no URL.
        /// </summary>
        private void ChatFeed_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ChatFeed.SelectedItem is null)
            {
                return;
            }

            var selectedText = ChatFeedItemText(ChatFeed.SelectedItem);

            var url = ExtractFirstUrl(selectedText);
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            ShowLinkPreviewOrOpen(url);
        }

        /// <summary>
        /// Image-like URLs are shown in the preview panel instead of being opened. If building the
        /// image throws, the error is reported only when debug is checked, and control falls
        /// through to OpenUrl. Non-image URLs go straight to OpenUrl.
        /// </summary>
        private void ShowLinkPreviewOrOpen(string url)
        {
            if (LooksLikeImageUrl(url))
            {
                try
                {
                    // The URL text is written before the image load can throw. After a failure it
                    // therefore still holds this URL, while the panel's visibility stays
                    // unchanged.
                    LinkPreviewUrl.Text = url;
                    LinkPreviewTitle.Text = "Image preview";

                    // UriKind.Absolute makes the Uri constructor throw on relative or malformed
                    // text, which the catch turns into a fall-through to OpenUrl.
                    LinkPreviewImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(url, UriKind.Absolute));

                    LinkPreviewPanel.Visibility = Visibility.Visible;
                    return;
                }
                catch (Exception ex)
                {
                    if (DebugCheckBox.IsChecked == true)
                    {
                        AddVisibleStatusLine("[debug] Preview failed: " + ex.Message);
                    }
                }
            }

            OpenUrl(url);
        }

        /// <summary>
        /// Clicking the preview opens the URL it shows, so the link passes again through OpenUrl's
        /// SLURL and http/https checks.
        /// </summary>
        private void LinkPreviewPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var url = LinkPreviewUrl.Text;

            if (!string.IsNullOrWhiteSpace(url))
            {
                OpenUrl(url);
            }
        }

        /// <summary>
        /// Clearing the URL text makes a later panel click do nothing, through the blank check in
        /// LinkPreviewPanel_MouseLeftButtonUp.
        /// </summary>
        private void ClosePreviewButton_Click(object sender, RoutedEventArgs e)
        {
            LinkPreviewPanel.Visibility = Visibility.Collapsed;
            LinkPreviewImage.Source = null;
            LinkPreviewUrl.Text = "";
        }

        /// <summary>
        /// SLURL-like links are handed to the session's teleport, and its result message is shown.
        /// Every other link must parse as an absolute http or https URI before it reaches the
        /// shell. Exceptions from either path, including those after the await, are caught and
        /// shown as a status line, because an async void method cannot pass them to its caller.
        /// </summary>
        private async void OpenUrl(string url)
        {
            try
            {
                if (LooksLikeSecondLifeUrl(url))
                {
                    var result = await _session.TeleportToSlurlAsync(url);

                    AddVisibleStatusLine(result.Message);

                    if (result.Success)
                    {
                        AddTeleportLocationConfirmationAsync("SLURL");
                    }

                    return;
                }

                // Text that does not parse, and schemes such as file: or mailto:, are rejected
                // with a status line instead of being given to the shell, which would start
                // whatever handler the scheme maps to.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var webUri) ||
                    (!webUri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                     !webUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
                {
                    AddVisibleStatusLine("[error] Could not open link: only http and https links can be opened: " + url);
                    return;
                }

                // UseShellExecute = true lets the operating system open the URL in its default
                // handler. AbsoluteUri passes the parsed, normalized form rather than the raw
                // text.
                Process.Start(new ProcessStartInfo
                {
                    FileName = webUri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AddVisibleStatusLine("[error] Could not open link: " + ex.Message);
            }
        }

        private static bool LooksLikeSecondLifeUrl(string url)
        {
            return url.StartsWith("secondlife://", StringComparison.OrdinalIgnoreCase)
                || url.Contains("maps.secondlife.com/secondlife/", StringComparison.OrdinalIgnoreCase)
                || url.Contains("slurl.com/secondlife/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets the text of a feed entry. A plain string is used as it is. For a ListBoxItem, a
        /// string Tag wins over TextBlock content or string content, because the switch arms are
        /// tried in order. Anything else uses ToString, and null gives "".
        /// </summary>
        private static string ChatFeedItemText(object item)
        {
            return item switch
            {
                string text => text,
                ListBoxItem { Tag: string tag } => tag,
                ListBoxItem { Content: TextBlock textBlock } => textBlock.Text ?? string.Empty,
                ListBoxItem { Content: string content } => content,
                _ => item?.ToString() ?? string.Empty
            };
        }

        /// <summary>
        /// Ctrl+A selects every feed item. Ctrl+C copies the text of the selected items, one per
        /// line, skipping blank ones. Modifiers must be exactly Control, so Ctrl+Shift+C is not
        /// handled here.
        /// </summary>
        private void ChatFeed_KeyDown(object sender, KeyEventArgs e)
        {
            if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.A)
            {
                ChatFeed.SelectAll();
                e.Handled = true;
                return;
            }

            if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.C)
            {
                var selected = ChatFeed.SelectedItems
                    .Cast<object>()
                    .Select(ChatFeedItemText)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToList();

                // When no non-blank text is selected, Handled stays false and the key keeps
                // routing.
                if (selected.Count > 0)
                {
                    Clipboard.SetText(string.Join(Environment.NewLine, selected));
                    e.Handled = true;
                }
            }

        }

        /// <summary>
        /// Returns true when an incoming IM repeats the last message this user sent in conversation
        /// key, as recorded in _lastSentByConversation. There are two ways to match. Either the
        /// message starts with "MyName:" and the rest matches the last send, or the sender is the
        /// user and the whole message matches. Texts are compared after NormalizeEchoMessage,
        /// ignoring case. A blank message, or no AvatarName (not logged in), always gives false.
        /// </summary>
        private bool ShouldSuppressSelfEcho(string key, string from, string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            if (_session.AvatarName is null)
            {
                return false;
            }

            var cleanFrom = CleanDisplayName(from);
            var myName = CleanDisplayName(_session.AvatarName);

            // This check runs before the sender test. A message "Jane Doe: hello" counts as an
            // echo even when from names someone else, as long as "hello" matches the last send.
            // The slice skips the name and the colon.
            if (message.StartsWith(myName + ":", StringComparison.OrdinalIgnoreCase))
                {
                    var rawEchoText = message[(myName.Length + 1)..].Trim();

                    if (_lastSentByConversation.TryGetValue(key, out var rawLastSent) &&
                        NormalizeEchoMessage(rawEchoText).Equals(NormalizeEchoMessage(rawLastSent), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

            // The sender counts as the user when the cleaned name equals the user's name or starts
            // with it followed by a space, e.g. "Jane Doe (jane.doe)" for "Jane Doe".
            var isSelf =
                cleanFrom.Equals(myName, StringComparison.OrdinalIgnoreCase) ||
                cleanFrom.StartsWith(myName + " ", StringComparison.OrdinalIgnoreCase);

            if (!isSelf)
            {
                return false;
            }

            var incoming = NormalizeEchoMessage(message);

            if (_lastSentByConversation.TryGetValue(key, out var lastSent))
            {
                var expected = NormalizeEchoMessage(lastSent);

                if (incoming.Equals(expected, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            if (message.StartsWith(myName + ":", StringComparison.OrdinalIgnoreCase))
            {
                var text = message[(myName.Length + 1)..].Trim();

                if (_lastSentByConversation.TryGetValue(key, out var last))
                {
                    if (NormalizeEchoMessage(text).Equals(NormalizeEchoMessage(last), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }


            return false;
        }

        /// <summary>
        /// Prepares text for echo comparison. It trims, drops a leading "/me " emote prefix and
        /// collapses runs of spaces. For example, "  /me  waves   hi " becomes "waves hi". Case is
        /// kept; callers compare ignoring case. Tabs are not collapsed.
        /// </summary>
        private static string NormalizeEchoMessage(string value)
        {
            var normalized = value.Trim();

            if (normalized.StartsWith("/me ", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized[4..].Trim();
            }

            // The loop is needed because one Replace turns three spaces into two, since the
            // matches do not overlap.
            while (normalized.Contains("  "))
            {
                normalized = normalized.Replace("  ", " ");
            }

            return normalized;
        }

        /// <summary>
        /// Dispatcher.Invoke runs the update on the window's thread, as WPF controls require, and
        /// blocks the caller until it finishes.
        /// </summary>
        private void OnBalanceChanged(int balance)
        {
            Dispatcher.Invoke(() =>
            {
                TopBalanceText.Text = $"L$ {balance}";
            });
        }

        /// <summary>
        /// Records a payment. The sender name is the cleaned fromName, replaced by the name parsed
        /// from an "X paid you L$N" description when it is "Unknown". The payer id is used if it
        /// parses as a Guid; otherwise a friend is looked up by raw or cleaned name, and lookup
        /// errors are swallowed. With an id, the line goes to that friend's conversation, which is
        /// selected. Without one, the line goes to the local conversation. In both cases the pay
        /// sound plays if enabled.
        /// </summary>
        private void OnMoneyReceivedDetailed(string payerId, string fromName, int amount, string description)
        {
            Dispatcher.Invoke(() =>
            {
                var cleanFrom = CleanDisplayName(fromName);

                var paidBy = TryParsePayerNameFromPaymentDescription(description);

                if (cleanFrom.Equals("Unknown", StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(cleanFrom))
                {
                    if (!string.IsNullOrWhiteSpace(paidBy))
                    {
                        cleanFrom = paidBy;
                    }
                }

                var resolvedPayerId = "";

                if (!string.IsNullOrWhiteSpace(payerId) && Guid.TryParse(payerId, out _))
                {
                    resolvedPayerId = payerId;
                }
                else
                {
                    try
                    {
                        var friend = _session.GetFriends()
                            .FirstOrDefault(x =>
                                x.Name.Equals(cleanFrom, StringComparison.OrdinalIgnoreCase) ||
                                CleanDisplayName(x.Name).Equals(cleanFrom, StringComparison.OrdinalIgnoreCase));

                        if (friend is not null)
                        {
                            resolvedPayerId = friend.Id;
                        }
                    }
                    catch
                    {
                    }
                }

                // For example, 50 from "Jane Doe" with the description "rent" gives "[<time>]
                // Received L$ 50 from Jane Doe: rent". The "T" format is the culture's long time
                // pattern. Descriptions containing "paid you" are left off, so the standard
                // payment wording is not repeated after the name.
                var line = $"[{DateTime.Now:T}] Received L$ {amount} from {cleanFrom}";

                if (!string.IsNullOrWhiteSpace(description) &&
                    !description.Contains("paid you", StringComparison.OrdinalIgnoreCase))
                {
                    line += ": " + description;
                }

                if (!string.IsNullOrWhiteSpace(resolvedPayerId))
                {
                    var friendTarget = new ChatTarget(ChatTargetType.Friend, resolvedPayerId, cleanFrom);

                    // The tab is marked unread only when this friend conversation is not already
                    // selected. This is checked before SelectTarget changes _selectedTarget.
                    EnsureConversationTab(friendTarget, _selectedTarget is null || !_selectedTarget.Key.Equals(friendTarget.Key, StringComparison.OrdinalIgnoreCase));

                    // Selecting the friend tab switches ChatFeed to that conversation before the
                    // line is stored and added to the feed.
                    SelectTarget(friendTarget);

                    AddConversationLine(friendTarget.Key, line);
                    ChatFeed.Items.Add(line);
                    ChatFeed.ScrollIntoView(line);
                }
                else
                {
                    AddConversationLine(LocalKey, line);

                    if (_selectedTarget is not null &&
                        _selectedTarget.Key.Equals(LocalKey, StringComparison.OrdinalIgnoreCase))
                    {
                        ChatFeed.Items.Add(line);
                        ChatFeed.ScrollIntoView(line);
                    }
                    else
                    {
                        // When Nearby Chat is not selected, the line is only stored, and the local
                        // tab is ensured with unread set.
                        EnsureConversationTab(new ChatTarget(ChatTargetType.Local, "local", "Nearby Chat"), true);
                    }
                }

                PlayPaySound();
            });
        }

        /// <summary>
        /// Returns the name before " paid you L$&lt;digits&gt;" at the start of the trimmed
        /// description. For example, "Jane Doe paid you L$25." gives "Jane Doe". The lazy .+? stops
        /// at the first "paid you L$&lt;digits&gt;", so later text does not lengthen the name.
        /// Blank input or no match gives null.
        /// </summary>
        private static string TryParsePayerNameFromPaymentDescription(string description)
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                return null;
            }

            var text = description.Trim();

            var match = Regex.Match(
                text,
                @"^(?<name>.+?)\s+paid\s+you\s+L\$\s*\d+",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            if (!match.Success)
            {
                return null;
            }

            var name = match.Groups["name"].Value.Trim();

            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            return null;
        }

        /// <summary>
        /// Nearby chat flow. The sound is tried first, subject to its cooldown. The name is
        /// stripped of legacy parts and reformatted with a legacy handle, and the local entry in
        /// _recentTargets is replaced so it carries the latest speaker. The message is cleaned and
        /// its mentions replaced, and the line is stored. If Nearby Chat is not selected, a
        /// throttled status line is written, the local tab is ensured as unread and the visuals are
        /// refreshed. Otherwise the line is appended and scrolled into view.
        /// </summary>
        private void OnLocalChatReceivedDetailed(string key, string from, string message, bool isObject)
        {
            Dispatcher.Invoke(() =>
            {
                PlayLocalObjectSound(isObject);
                var cleanFrom = NameCleanup.StripLegacyParts(from);
                cleanFrom = FormatNameWithLegacy(cleanFrom);

                var local = new ChatTarget(ChatTargetType.Local, "local", cleanFrom);
                _recentTargets[LocalKey] = local;

                var cleanMessage = CleanIncomingDisplayMessage(message);
                cleanMessage = ReplaceSecondLifeMentions(cleanMessage);
                var line = $"[{DateTime.Now:T}] {cleanFrom}: {cleanMessage}";
                AddConversationLine(LocalKey, line);

                if (_selectedTarget is null || !_selectedTarget.Key.Equals(LocalKey, StringComparison.OrdinalIgnoreCase))
                {
                    AddSuppressedLocalSoundDebugLine(cleanFrom, isObject);
                    EnsureConversationTab(local, true);
                    RefreshTargetVisuals();
                    return;
                }

                
                ChatFeed.Items.Add(line);
                ChatFeed.ScrollIntoView(line);
            });
        }

        /// <summary>
        /// Looks for Assets/Sounds/&lt;fileName&gt; under the app base directory and the current
        /// directory. It then checks up to 8 levels starting at the base directory itself and
        /// walking up through its parents, each also under a QuickSL.Desktop subfolder. The first
        /// path that exists wins, and null means none was found. If the directory walk throws, the
        /// error is swallowed and the candidates gathered so far are still checked.
        /// </summary>
        private string FindAppSoundPath(string fileName)
        {
            var candidates = new List<string>
            {
                Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds", fileName),
                Path.Combine(Environment.CurrentDirectory, "Assets", "Sounds", fileName)
            };

            try
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);

                // The walk stops early at the filesystem root, where Parent is null.
                for (var i = 0; i < 8 && dir is not null; i++, dir = dir.Parent)
                {
                    candidates.Add(Path.Combine(dir.FullName, "Assets", "Sounds", fileName));
                    candidates.Add(Path.Combine(dir.FullName, "QuickSL.Desktop", "Assets", "Sounds", fileName));
                }
            }
            catch
            {
            }

            return candidates.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Plays the WAV file through SoundPlayer. If no file is found, or loading or playing
        /// throws, it falls back to Console.Beep with the given frequency in hertz and duration in
        /// milliseconds. Errors from the beep are also ignored, because Console.Beep can throw on
        /// some platforms.
        /// </summary>
        private void PlayAppSound(string fileName, int fallbackFrequency, int fallbackDuration)
        {
            try
            {
                var path = FindAppSoundPath(fileName);

                if (!string.IsNullOrWhiteSpace(path))
                {
                    using var player = new SoundPlayer(path);
                    player.Play();
                    return;
                }
            }
            catch
            {
            }

            try
            {
                System.Console.Beep(fallbackFrequency, fallbackDuration);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each notification sound is gated by its checkbox. The null-conditional makes a checkbox
        /// that does not exist yet count as unchecked, so nothing plays.
        /// </summary>
        private void PlayPaySound()
        {
            if (PaySoundCheckBox?.IsChecked != true)
            {
                return;
            }

            PlayAppSound("pay.wav", 988, 180);
        }

        private void PlayFriendImSound()
        {
            if (FriendSoundCheckBox?.IsChecked != true)
            {
                return;
            }

            PlayAppSound("friend.wav", 940, 120);
        }

        private void PlayGroupImSound()
        {
            if (GroupSoundCheckBox?.IsChecked != true)
            {
                return;
            }

            PlayAppSound("group.wav", 540, 160);
        }

        /// <summary>
        /// Nearby sounds are throttled, with separate timestamps for objects (8 seconds) and
        /// avatars (3 seconds). For avatars, a line at t=0 plays, one at t=2 is skipped and one at
        /// t=3.5 plays. A timestamp is updated only when a sound actually plays. UtcNow keeps the
        /// interval free of local clock shifts. Both kinds use object.wav, with different beep
        /// fallbacks.
        /// </summary>
        private void PlayLocalObjectSound(bool isObject)
        {
            if (ObjectSoundCheckBox?.IsChecked != true)
            {
                return;
            }

            var now = DateTime.UtcNow;

            var lastPlayed = isObject ? _lastLocalObjectSoundUtc : _lastLocalAvatarSoundUtc;
            var cooldown = isObject
                ? TimeSpan.FromSeconds(8)
                : TimeSpan.FromSeconds(3);

            if (now - lastPlayed < cooldown)
            {
                return;
            }

            if (isObject)
            {
                _lastLocalObjectSoundUtc = now;
            }
            else
            {
                _lastLocalAvatarSoundUtc = now;
            }

            PlayAppSound("object.wav", isObject ? 760 : 680, isObject ? 90 : 80);
        }

        /// <summary>
        /// Writes at most one status line every 10 seconds, whatever the sender or kind, using
        /// _lastSuppressedLocalSoundStatusUtc.
        /// </summary>
        private void AddSuppressedLocalSoundDebugLine(string from, bool isObject)
        {
            var now = DateTime.UtcNow;
            if (now - _lastSuppressedLocalSoundStatusUtc < TimeSpan.FromSeconds(10))
            {
                return;
            }

            _lastSuppressedLocalSoundStatusUtc = now;
            AddVisibleStatusLine($"[debug] Suppressed {(isObject ? "object" : "nearby")} chat sound from {from}; Nearby Chat is not open.");
        }

        /// <summary>
        /// A conversation is a group one when its key starts with group:, group-session: or
        /// group-notice:. IsGroupTarget also accepts any target whose Type is Group.
        /// </summary>
        private static bool IsGroupConversationKey(string key)
        {
            return key.StartsWith("group:", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("group-session:", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("group-notice:", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsGroupTarget(ChatTarget target)
        {
            return target.Type == ChatTargetType.Group
                || target.Key.StartsWith("group:", StringComparison.OrdinalIgnoreCase)
                || target.Key.StartsWith("group-session:", StringComparison.OrdinalIgnoreCase)
                || target.Key.StartsWith("group-notice:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shows an inventory offer in an IM conversation. A "friend:&lt;id&gt;" key gives the id
        /// after the prefix; any other key is used whole as the id. The target is always a Friend.
        /// It is marked open, its unread flag is cleared, and it is selected. Only then is the line
        /// stored and appended, followed by a status line and visual refreshes.
        /// </summary>
        private void OnInventoryConversationLine(string key, string displayName, string line)
        {
            Dispatcher.Invoke(() =>
            {
                var id = key.StartsWith("friend:", StringComparison.OrdinalIgnoreCase)
                    ? key["friend:".Length..]
                    : key;

                var target = new ChatTarget(ChatTargetType.Friend, id, displayName);

                _recentTargets[key] = target;
                MarkConversationTabOpen(key);
                target.HasUnread = false;
                EnsureConversationTab(target, unread: false);
                SelectTarget(target);

                // Stored after the selection redrew the conversation, so the feed shows it once.
                AddConversationLine(key, line);
                ChatFeed.Items.Add(line);
                ChatFeed.ScrollIntoView(line);

                AddVisibleStatusLine($"[inventory] Offer shown in IM window for {displayName}.");

                RefreshTargetVisuals();
                RefreshConversationTabVisuals();
            });
        }

        /// <summary>
        /// IM flow, in order: divert marketplace notices, clean the name, find or create the
        /// target, drop self-echoes, format and store the line, silence closed groups, play a
        /// sound, then show the line or mark the tab unread. When nothing is selected, the
        /// conversation is selected at the end.
        /// </summary>
        private void OnInstantMessageReceivedDetailed(string key, string from, string message)
        {
            Dispatcher.Invoke(() =>
            {
                // Marketplace system messages go to the local conversation under a fixed sender
                // label and never create an IM tab.
                if (IsMarketplaceSystemMessage(key, from, message))
                {
                    var cleaned = CleanIncomingDisplayMessage(message ?? string.Empty);
                    cleaned = ReplaceSecondLifeMentions(cleaned);

                    var marketplaceLine = $"[{DateTime.Now:T}] Marketplace Notifications: {cleaned}";

                    AddConversationLine(LocalKey, marketplaceLine);

                    if (_selectedTarget is not null && _selectedTarget.Key.Equals(LocalKey, StringComparison.OrdinalIgnoreCase))
                    {
                        ChatFeed.Items.Add(marketplaceLine);
                        ChatFeed.ScrollIntoView(marketplaceLine);
                        return;
                    }

                    EnsureConversationTab(new ChatTarget(ChatTargetType.Local, "local", "Nearby Chat"), unread: true);
                    return;
                }
                // For group: and group-session: keys the sender is shown without a legacy suffix.
                // Other keys, including group-notice:, get FormatNameWithLegacy, e.g. "Jane Doe
                // (jane.doe)".
                var cleanFrom =
                key.StartsWith("group:", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("group-session:", StringComparison.OrdinalIgnoreCase)
                ? CleanDisplayName(from)
                : FormatNameWithLegacy(from);

                // The target type is chosen by key prefix. friend: gives a Friend and group: gives
                // a Group, each with the id after the prefix. group-session: and group-notice:
                // give RecentIm with IncomingKey keeping the full key. Any other key gives
                // RecentIm with every "recent:" removed, not only a leading one.
                if (!_recentTargets.TryGetValue(key, out var target))
                {
                    if (key.StartsWith("friend:", StringComparison.OrdinalIgnoreCase))
                    {
                        var id = key["friend:".Length..];
                        target = new ChatTarget(ChatTargetType.Friend, id, cleanFrom);
                    }
                    else if (key.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
                    {
                        var id = key["group:".Length..];
                        target = new ChatTarget(ChatTargetType.Group, id, cleanFrom);
                    }
                    else if (key.StartsWith("group-session:", StringComparison.OrdinalIgnoreCase))
                    {
                        var id = key["group-session:".Length..];
                        target = new ChatTarget(ChatTargetType.RecentIm, id, cleanFrom) { IncomingKey = key };
                    }
                    else if (key.StartsWith("group-notice:", StringComparison.OrdinalIgnoreCase))
                    {
                        var id = key["group-notice:".Length..];
                        target = new ChatTarget(ChatTargetType.RecentIm, id, cleanFrom) { IncomingKey = key };
                    }
                    else
                    {
                        var id = key.Replace("recent:", "", StringComparison.OrdinalIgnoreCase);
                        target = new ChatTarget(ChatTargetType.RecentIm, id, cleanFrom);
                    }

                    _recentTargets[key] = target;
                }
                else
                {
                    // For group conversations this renames the existing target to whoever spoke
                    // last.
                    target.DisplayName = cleanFrom;
                }

                // The echo check runs after the target is registered, so a suppressed echo still
                // leaves the conversation in _recentTargets, but the echo is not stored in
                // history.
                if (ShouldSuppressSelfEcho(key, from, message))
                {
                    if (DebugCheckBox.IsChecked == true)
                    {
                        AddVisibleStatusLine("[debug] Suppressed self-echo in " + cleanFrom + ": " + message);
                    }

                    return;
                }

                var cleanMessage = CleanIncomingDisplayMessage(message);

                cleanMessage = ReplaceSecondLifeMentions(cleanMessage);
                var isGroup = IsGroupConversationKey(key);
                // A group notice is detected from "[group notice]" in the raw message, ignoring
                // case, not from the key.
                var isGroupNotice = (message ?? string.Empty).Contains("[group notice]", StringComparison.OrdinalIgnoreCase);
                var isPartyConference = cleanFrom.StartsWith("Conference Chat with ", StringComparison.OrdinalIgnoreCase)
                    || key.StartsWith("party:", StringComparison.OrdinalIgnoreCase);

                string line;

                // Group and conference lines use the cleaned message without adding a sender.
                // Other lines become "Sender: text" after a duplicate speaker prefix is stripped.
                if (isGroup || isPartyConference)
                {
                    line = $"[{DateTime.Now:T}] {cleanMessage}";
                }
                else
                {
                    cleanMessage = StripLeadingSpeaker(cleanMessage, cleanFrom);

                    line = $"[{DateTime.Now:T}] {cleanFrom}: {cleanMessage}";
                }

                // The line is stored before the closed-group check, so muted group chat still
                // reaches history but is neither shown nor signalled.
                AddConversationLine(key, line);

                // A closed group stays silent for this login until a group notice arrives. The
                // notice removes the key from _closedGroupConversationKeys, so later messages show
                // again.
                if (IsGroupConversationKey(key) && _closedGroupConversationKeys.Contains(key) && !isGroupNotice)
                {
                    if (DebugCheckBox.IsChecked == true)
                    {
                        AddVisibleStatusLine("[debug] Group chat suppressed while closed/muted for this login: " + cleanFrom);
                    }

                    return;
                }

                if (isGroupNotice)
                {
                    _closedGroupConversationKeys.Remove(key);
                }

                // A sound plays only when the conversation is not the one currently selected.
                if (_selectedTarget is null || !_selectedTarget.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    if (IsGroupConversationKey(key))
                    {
                        PlayGroupImSound();
                    }
                    else
                    {
                        PlayFriendImSound();
                    }
                }

                if (_selectedTarget is not null && _selectedTarget.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    EnsureConversationTab(target, unread: false);
                    ChatFeed.Items.Add(line);
                    ChatFeed.ScrollIntoView(line);
                }
                else
                {
                    // A conversation whose tab is persistently closed gets no unread tab; its line
                    // is still stored.
                    if (!IsConversationTabPersistentlyClosed(key))
                    {
                        target.HasUnread = true;
                        EnsureConversationTab(target, unread: true);
                    }
                }

                RefreshTargetVisuals();

                // When nothing at all is selected, the incoming conversation is selected after its
                // unread tab was created.
                if (_selectedTarget is null)
                {
                    SelectTarget(target);
                }
            });
        }

        /// <summary>
        /// True only when the key or the sender is recognised by IsMarketplaceSender and the
        /// message is non-blank and contains one of the listed phrases, ignoring case.
        /// </summary>
        private static bool IsMarketplaceSystemMessage(string key, string from, string message)
        {
            var isMarketplaceSender = IsMarketplaceSender(key) || IsMarketplaceSender(from);

            if (!isMarketplaceSender)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            return
                message.Contains("Marketplace", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("Marketplace store", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("has purchased the following item", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("You received L$", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Examples: "Jane Doe" becomes "Jane Doe (jane.doe)" and "Jane" becomes "Jane
        /// (jane.resident)". The following are returned as cleaned: "jane.doe" (one word containing
        /// a dot), names of three or more words, and any text already containing both parentheses,
        /// which prevents a second suffix.
        /// </summary>
        private static string FormatNameWithLegacy(string value)
        {
            var clean = CleanDisplayName(value);

            if (string.IsNullOrWhiteSpace(clean))
            {
                return "Unknown";
            }

            if (clean.Contains("(") && clean.Contains(")"))
            {
                return clean;
            }

            var parts = clean.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 2)
            {
                var legacy = parts[0].ToLowerInvariant() + "." + parts[1].ToLowerInvariant();
                return clean + " (" + legacy + ")";
            }

            if (parts.Length == 1 && !clean.Contains('.'))
            {
                var legacy = parts[0].ToLowerInvariant() + ".resident";
                return clean + " (" + legacy + ")";
            }

            return clean;
        }

        /// <summary>
        /// Removes "SESSION ", "MessageFromAgent" and "SessionSend" anywhere, ignoring case. It
        /// then strips square brackets, collapses repeated spaces and turns pipes into spaces. For
        /// example, "[SESSION Jane | Doe]" becomes "Jane Doe". Blank input or a blank result gives
        /// "Unknown", so callers never get an empty name.
        /// </summary>
        private static string CleanDisplayName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Unknown";
            }

            var clean = value
                .Replace("SESSION ", "", StringComparison.OrdinalIgnoreCase)
                .Replace("MessageFromAgent", "", StringComparison.OrdinalIgnoreCase)
                .Replace("SessionSend", "", StringComparison.OrdinalIgnoreCase)
                .Replace("[", "")
                .Replace("]", "")
                .Trim();

            while (clean.Contains("  "))
            {
                clean = clean.Replace("  ", " ");
            }

            clean = clean.Replace(" | ", " ").Replace("|", " ").Trim();

            return string.IsNullOrWhiteSpace(clean) ? "Unknown" : clean;
        }

        /// <summary>
        /// The username box, password box and login button follow the busy flag. Every
        /// session-dependent button is disabled in both states. PartyChatButton is checked for null
        /// before use. The status texts read "Logging in..." while busy, and "Offline" or
        /// "Disconnected" otherwise.
        /// </summary>
        private void SetLoginUiBusy(bool busy)
        {
            LoginButton.IsEnabled = !busy;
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
            JoinGroupsButton.Visibility = Visibility.Collapsed;
            JoinGroupsButton.Visibility = Visibility.Collapsed;
            if (PartyChatButton is not null)
            {
                PartyChatButton.IsEnabled = false;
            }
            UsernameBox.IsEnabled = !busy;
            PasswordBox.IsEnabled = !busy;

            StatusText.Text = busy ? "Logging in..." : "Offline";
            HeaderStatusText.Text = busy ? "Logging in..." : "Disconnected";
        }

        /// <summary>
        /// Logs the session out before base.OnClosed raises the window's Closed event.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _session.Logout();
            base.OnClosed(e);
        }
    }
}
