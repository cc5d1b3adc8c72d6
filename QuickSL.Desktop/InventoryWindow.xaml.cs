using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuickSL.Core;

namespace QuickSL.Desktop;

/// <summary>
/// Shows the inventory one folder at a time through the session: the cached entries first, then
/// the live ones, from AIS when the grid offers it and from the client's own inventory otherwise.
/// </summary>
public partial class InventoryWindow : Window
{
    private readonly QuickSlSession _session;

    /// <summary>
    /// Every entry seen so far, cached or live, by id; a later copy of an entry replaces the
    /// earlier one.
    /// </summary>
    private readonly Dictionary<string, QuickInventoryItemInfo> _entries = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The folders opened from the top level down; empty while the top level is shown.
    /// </summary>
    private readonly List<QuickInventoryItemInfo> _openFolders = new();

    public InventoryWindow(QuickSlSession session)
    {
        InitializeComponent();
        _session = session;

        Loaded += async (_, _) =>
        {
            Merge(_session.LoadInventoryMetadataCache());
            ShowCurrentFolder($"Cached entries: {_entries.Count:n0}. Loading live inventory...");
            await LoadLiveAsync();
        };

        // Keeps what this window fetched for the next start.
        Closed += (_, _) => _session.SaveInventoryMetadataCacheNow();
    }

    private QuickInventoryItemInfo? CurrentFolder => _openFolders.Count == 0 ? null : _openFolders[^1];

    private void Merge(IReadOnlyList<QuickInventoryItemInfo> entries)
    {
        foreach (var entry in entries)
        {
            if (!string.IsNullOrWhiteSpace(entry.Id))
                _entries[entry.Id] = entry;
        }
    }

    /// <summary>
    /// Fetches the live entries of the folder shown: the top level, or one folder's children. Only
    /// the folder still open when the answer arrives is redrawn.
    /// </summary>
    private async Task LoadLiveAsync()
    {
        var folder = CurrentFolder;

        try
        {
            IReadOnlyList<QuickInventoryItemInfo> live;

            if (folder is null)
            {
                live = _session.HasAisInventoryApiV3
                    ? await _session.FetchAisInventoryBootstrapAsync()
                    : _session.GetInventorySnapshot();
            }
            else
            {
                live = _session.HasAisInventoryApiV3
                    ? await _session.FetchAisFolderChildrenAsync(folder.Id)
                    : await _session.FetchFolderContentsAsync(folder.Id);
            }

            Merge(live);

            if (CurrentFolder == folder)
                ShowCurrentFolder($"Live entries loaded: {live.Count:n0}.");
        }
        catch (Exception ex)
        {
            InventoryStatusText.Text = "Live inventory failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Lists the open folder's children, folders first. At the top level the entries whose parent
    /// is not a known entry are listed.
    /// </summary>
    private void ShowCurrentFolder(string status)
    {
        var folder = CurrentFolder;

        var children = _entries.Values
            .Where(x => folder is null
                ? !_entries.ContainsKey(x.ParentId ?? "")
                : string.Equals(x.ParentId, folder.Id, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.IsFolder)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        InventoryList.Items.Clear();

        foreach (var entry in children)
        {
            InventoryList.Items.Add(new ListBoxItem
            {
                Content = (entry.IsFolder ? "📁 " : "") + entry.Name,
                Tag = entry
            });
        }

        PathText.Text = string.Join(" / ", new[] { "Inventory" }.Concat(_openFolders.Select(x => x.Name)));
        UpButton.IsEnabled = folder is not null;
        InventoryStatusText.Text = $"{children.Count:n0} entries here. {status}";
        ShowDetails(null);
    }

    private void ShowDetails(QuickInventoryItemInfo? entry)
    {
        ItemTypeText.Text = entry?.Type ?? "";
        ItemDescriptionText.Text = entry?.Description ?? "";
        ItemDetailsText.Text = entry is null
            ? ""
            : $"Id: {entry.Id}\nParent: {entry.ParentId}\nAsset: {entry.AssetId}\n{entry.Extra}".Trim();
    }

    private async Task OpenSelectedFolderAsync()
    {
        if (InventoryList.SelectedItem is not ListBoxItem { Tag: QuickInventoryItemInfo { IsFolder: true } folder })
            return;

        _openFolders.Add(folder);
        ShowCurrentFolder("Loading live folder contents...");
        await LoadLiveAsync();
    }

    private void InventoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ShowDetails((InventoryList.SelectedItem as ListBoxItem)?.Tag as QuickInventoryItemInfo);
    }

    private async void InventoryList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        await OpenSelectedFolderAsync();
    }

    private void UpButton_Click(object sender, RoutedEventArgs e)
    {
        if (_openFolders.Count == 0)
            return;

        _openFolders.RemoveAt(_openFolders.Count - 1);
        ShowCurrentFolder("");
    }

    /// <summary>
    /// Asks the client to request its folders again, then fetches the shown folder anew.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshButton.IsEnabled = false;

        try
        {
            _session.RequestInventoryRefresh();
            await LoadLiveAsync();
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }
}
