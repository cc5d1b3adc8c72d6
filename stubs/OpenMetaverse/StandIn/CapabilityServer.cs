// Stand-in grid: the capability server, a small HTTP server on the loopback address (a free port,
// started when first needed), named localhost, the one prefix Windows lets a plain user listen on.
// It serves each logged-in client's seed capability and, behind it, InventoryAPIv3
// (that agent's inventory as LLSD) and ChatSessionRequest ("start conference").
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace OpenMetaverse.StandIn;

internal static class CapabilityServer
{
    private static readonly object Gate = new();
    /// <summary>
    /// The seed answer maps only these two names, and any other requested capability is left out of
    /// the map, unlike a real simulator's seed capability, which offers many more.
    /// </summary>
    private static readonly string[] Served = { "InventoryAPIv3", "ChatSessionRequest" };
    private static HttpListener? s_listener;
    private static Uri? s_baseUri;

    internal static Uri BaseUri
    {
        get
        {
            lock (Gate)
            {
                if (s_baseUri is null)
                {
                    var probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                    var baseUri = new Uri($"http://localhost:{port}/");
                    s_listener = new HttpListener();
                    s_listener.Prefixes.Add(baseUri.ToString());
                    s_listener.Start();
                    s_baseUri = baseUri;
                    _ = Task.Run(ServeAsync);
                }

                return s_baseUri;
            }
        }
    }

    private static async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context = await s_listener!.GetContextAsync().ConfigureAwait(false);
            _ = Task.Run(() => Answer(context));
        }
    }

    private static void Answer(HttpListenerContext context)
    {
        int status;
        string body;
        try
        {
            string requestBody = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            // Paths are cap/{seed token}, then the capability name and its own path.
            string[] parts = context.Request.Url!.AbsolutePath.Trim('/').Split('/');
            GridClient? client = parts.Length >= 2 && parts[0] == "cap" ? StandInGrid.ClientForSeedToken(parts[1]) : null;
            bool post = context.Request.HttpMethod == "POST";
            (status, body) = client is null ? (404, string.Empty)
                : parts.Length == 2 && post ? (200, SeedResponse(parts[1], requestBody))
                : parts.Length >= 4 && parts[2] == "InventoryAPIv3" && !post ? InventoryResponse(client, parts[3..])
                : parts.Length == 3 && parts[2] == "ChatSessionRequest" && post ? ChatSessionResponse(client, requestBody)
                : (404, string.Empty);
        }
        catch (Exception ex)
        {
            (status, body) = (500, SecurityElement.Escape(ex.Message) ?? string.Empty);
        }

        byte[] bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/llsd+xml";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    /// <summary>The wanted names arrive as an LLSD array of strings; the answer maps those served to their URLs.</summary>
    private static string SeedResponse(string token, string requestBody)
    {
        var wanted = XDocument.Parse(requestBody).Descendants("string").Select(s => s.Value.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var map = new StringBuilder();
        foreach (string name in Served.Where(wanted.Contains))
            map.Append("<key>").Append(name).Append("</key><string>").Append(new Uri(BaseUri, $"cap/{token}/{name}")).Append("</string>");
        return Llsd(map.ToString());
    }

    /// <summary>GET category/{key or root}, and its /categories, /items or /children.</summary>
    private static (int, string) InventoryResponse(GridClient client, string[] path)
    {
        InventoryDef inventory = StandInGrid.InventoryOf(client);
        FolderDef? folder = path[0] != "category" || path.Length > 3 ? null
            : path[1] == "root" ? inventory.Folders.FirstOrDefault(f => StandInGrid.ParentOf(f) == UUID.Zero)
            : inventory.Folders.FirstOrDefault(f => UUID.TryParse(path[1], out UUID key) && new UUID(f.Key) == key);
        if (folder is null)
            return (404, string.Empty);

        UUID folderKey = new(folder.Key);
        string categories = "<key>categories</key><array>" + string.Concat(inventory.Folders.Where(f => StandInGrid.ParentOf(f) == folderKey).Select(CategoryMap)) + "</array>";
        string items = "<key>items</key><array>" + string.Concat(inventory.Items.Where(i => new UUID(i.Parent) == folderKey).Select(ItemMap)) + "</array>";
        string? listing = path.Length == 2 ? null : path[2] switch
        {
            "categories" => categories,
            "items" => items,
            "children" => categories + items,
            _ => string.Empty
        };
        return listing switch
        {
            null => (200, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><llsd>" + CategoryMap(folder) + "</llsd>"),
            "" => (404, string.Empty),
            _ => (200, Llsd(listing))
        };
    }

    /// <summary>"start conference" with the invitee keys in params opens a conference of the caller and the invitees.</summary>
    private static (int, string) ChatSessionResponse(GridClient client, string requestBody)
    {
        List<XElement> elements = XDocument.Parse(requestBody).Root?.Element("map")?.Elements().ToList() ?? new List<XElement>();
        string Value(string key) => elements.SkipWhile(e => e.Name != "key" || e.Value != key).Skip(1).FirstOrDefault()?.Value ?? string.Empty;
        List<UUID> invitees = elements.SkipWhile(e => e.Name != "key" || e.Value != "params").Skip(1).FirstOrDefault()?
            .Elements("uuid").Select(u => new UUID(u.Value)).ToList() ?? new List<UUID>();
        if (Value("method") != "start conference" || invitees.Count == 0)
            return (400, "<llsd><string>start conference needs invitees</string></llsd>");

        UUID sessionId = StandInGrid.StartConference(client, invitees);
        return (200, Llsd($"<key>session_id</key><uuid>{sessionId}</uuid>"));
    }

    /// <summary>Folders in the stand-in never change, so every folder is at its first version.</summary>
    private static string CategoryMap(FolderDef folder)
    {
        string parent = string.IsNullOrWhiteSpace(folder.Parent) ? string.Empty : $"<key>parent_id</key><uuid>{folder.Parent}</uuid>";
        return $"<map><key>category_id</key><uuid>{folder.Key}</uuid>{parent}<key>name</key><string>{SecurityElement.Escape(folder.Name)}</string>"
            + $"<key>type_default</key><string>{folder.Type}</string><key>version</key><integer>1</integer></map>";
    }

    private static string ItemMap(ItemDef item) =>
        $"<map><key>item_id</key><uuid>{item.Key}</uuid><key>parent_id</key><uuid>{item.Parent}</uuid><key>name</key><string>{SecurityElement.Escape(item.Name)}</string>"
        + $"<key>asset_id</key><uuid>{item.AssetKey}</uuid><key>desc</key><string>{SecurityElement.Escape(item.Description)}</string></map>";

    private static string Llsd(string mapContent) => "<?xml version=\"1.0\" encoding=\"UTF-8\"?><llsd><map>" + mapContent + "</map></llsd>";
}
