// Stand-in grid: a plain in-process stand-in for the grid and its simulators, behind the
// replacement OpenMetaverse library. Every GridClient in the process talks to this one world, read
// once from its world file; each answer is computed from that world and from what the clients send.
// No physics, ranges, offline storage or scripts.
using System.Security.Cryptography;
using OpenMetaverse.Packets;

namespace OpenMetaverse.StandIn;

internal static class StandInGrid
{
    private sealed record ClientState(uint AvatarLocalId, string SeedToken, Uri SeedCapability);

    private static readonly object Gate = new();
    private static readonly Dictionary<GridClient, ClientState> Online = new();
    private static readonly HashSet<(string AccountKey, string Hash)> IssuedMfaHashes = new();
    private static readonly Dictionary<UUID, HashSet<UUID>> Conferences = new();
    private static readonly TimeSpan SitResponseDelay = TimeSpan.FromMilliseconds(100);
    private static WorldFile? s_world;
    private static uint s_lastAvatarLocalId;
    private static Task s_deliveries = Task.CompletedTask;

    private static WorldFile World => s_world ??= WorldFile.Load();

    /// <summary>
    /// What one client sends reaches the others after the sending call has returned, one delivery
    /// after another in the order sent, as over a network.
    /// </summary>
    private static void Deliver(List<GridClient> recipients, Action<GridClient> raise)
    {
        lock (Gate)
            s_deliveries = s_deliveries.ContinueWith(_ => recipients.ForEach(raise), TaskScheduler.Default);
    }

    internal static bool Login(GridClient client, LoginParams login)
    {
        if (client.Network.Connected)
            Disconnect(client);

        string? failKey = null, failMessage = null, newHash = null;
        AccountDef? account;
        List<GridClient> displaced = new();
        lock (Gate)
        {
            account = World.Accounts.FirstOrDefault(a => a.FirstName.Equals(login.FirstName, StringComparison.OrdinalIgnoreCase)
                && a.LastName.Equals(login.LastName, StringComparison.OrdinalIgnoreCase) && a.Password == login.Password);
            if (account is null)
            {
                failKey = "key";
                failMessage = "Sorry! We couldn't log you in. Please check that your username and password are correct.";
            }
            else if (!string.IsNullOrEmpty(account.MfaCode))
            {
                bool byToken = login.Token == account.MfaCode;
                bool byHash = !string.IsNullOrEmpty(login.MfaHash) && IssuedMfaHashes.Contains((account.Key, login.MfaHash));
                if (!byToken && !byHash)
                {
                    failKey = "mfa_challenge";
                    failMessage = "Multi-factor authentication is required for this account. Enter the code from your authenticator.";
                }
                else if (byToken)
                {
                    newHash = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                    IssuedMfaHashes.Add((account.Key, newHash));
                }
            }

            if (failKey is null)
                displaced = Online.Keys.Where(c => c.Network.Account == account).ToList();
        }

        if (failKey is not null || account is null)
        {
            client.Network.LoginErrorKey = failKey!;
            client.Network.LoginMessage = failMessage!;
            client.Network.LoginResponseData = new LoginResponseData { Reason = failKey!, Message = failMessage! };
            return false;
        }

        // The grid allows one login per account: an earlier client of the same account is dropped.
        foreach (GridClient other in displaced)
            Disconnect(other);

        UUID agentId = account.Id;
        List<InventoryFolder> skeleton = account.Inventory.Folders.Select(f => ToFolder(f, agentId)).ToList();
        InventoryFolder? root = skeleton.FirstOrDefault(f => f.ParentUUID == UUID.Zero);
        string token = Guid.NewGuid().ToString("N");
        var seed = new Uri(CapabilityServer.BaseUri, "cap/" + token);
        Simulator sim;
        lock (Gate)
        {
            // Avatar local IDs come from one counter for the whole process, starting at 1, and a
            // teleport keeps the same ID, unlike real simulators, which assign local IDs per
            // region.
            Online[client] = new ClientState(++s_lastAvatarLocalId, token, seed);
            client.Network.Account = account;
            client.Network.Connected = true;
            client.Network.LoginErrorKey = string.Empty;
            client.Network.LoginMessage = string.Empty;
            client.Self.AgentID = agentId;
            client.Self.SessionID = UUID.Random();
            client.Self.Name = account.Name;
            client.Self.JoinedGroupChats.Clear();
            client.Network.LoginResponseData = new LoginResponseData
            {
                AgentID = agentId,
                InventoryRoot = root?.UUID ?? UUID.Zero,
                InventorySkeleton = skeleton,
                SeedCapability = seed.ToString(),
                MfaHash = newHash ?? string.Empty
            };
            client.Inventory.Store.Reset(root, skeleton);
            // The avatar starts at the account's saved region and position; the Start location of
            // LoginParams is not read, unlike the real grid, which honours a home, last or named
            // start.
            sim = EnterRegion(client, RegionNamed(account.Region), ObjectDef.ToVector(account.Position));
        }

        client.Objects.RaiseObjectUpdates(sim);
        return true;
    }

    /// <summary>Logout, or the drop of an earlier client when its account logs in again.</summary>
    internal static void Disconnect(GridClient client)
    {
        lock (Gate)
        {
            Online.Remove(client);
            client.Network.Connected = false;
            client.Network.CurrentSim = null;
            client.Network.Account = null;
            client.Self.SessionID = UUID.Zero;
            client.Self.JoinedGroupChats.Clear();
            client.Self.RequestedSitTarget = UUID.Zero;
        }
    }

    internal static GridClient? ClientForSeedToken(string token)
    {
        lock (Gate)
            return Online.FirstOrDefault(kv => kv.Value.SeedToken == token).Key;
    }

    internal static bool IsOnline(UUID agentId)
    {
        lock (Gate)
            return Online.Keys.Any(c => c.Self.AgentID == agentId);
    }

    internal static Dictionary<UUID, FriendInfo> FriendsOf(GridClient client)
    {
        lock (Gate)
        {
            AccountDef? account = client.Network.Account;
            if (account is null)
                return new Dictionary<UUID, FriendInfo>();
            return World.Accounts.Where(a => account.Friends.Contains(a.Key, StringComparer.OrdinalIgnoreCase))
                .ToDictionary(a => a.Id, a => new FriendInfo(a.Id, a.Name));
        }
    }

    internal static Dictionary<UUID, Group> GroupsOf(GridClient client)
    {
        lock (Gate)
        {
            AccountDef account = AccountOf(client);
            return World.Groups.Where(g => IsMember(g, account)).ToDictionary(g => new UUID(g.Key), g => new Group(new UUID(g.Key), g.Name));
        }
    }

    internal static Dictionary<uint, Avatar> AvatarsNear(GridClient client)
    {
        lock (Gate)
        {
            string? region = client.Network.CurrentSim?.Name;
            return Online.Where(kv => kv.Key != client && kv.Key.Network.CurrentSim?.Name == region)
                .ToDictionary(kv => kv.Value.AvatarLocalId, kv => new Avatar(kv.Key.Self.AgentID, kv.Key.Self.Name));
        }
    }

    internal static List<AgentSearchData> SearchPeople(string text)
    {
        lock (Gate)
            return World.Accounts.Where(a => a.Name.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(a => new AgentSearchData(a.Id, a.FirstName, a.LastName))
                .ToList();
    }

    internal static ObjectProperties PropertiesOf(string regionName, UUID objectId)
    {
        ObjectDef obj = RegionNamed(regionName).Objects.First(o => new UUID(o.Key) == objectId);
        return new ObjectProperties(objectId, obj.Name, obj.Description);
    }

    /// <summary>Direct IMs, lures and inventory offers go to every client of the target agent.</summary>
    internal static void DeliverToAgent(GridClient sender, UUID target, InstantMessage im, bool throwWhenAbsent)
    {
        List<GridClient> recipients;
        lock (Gate)
        {
            AccountOf(sender);
            recipients = Online.Keys.Where(c => c.Self.AgentID == target).ToList();
        }

        if (recipients.Count == 0 && throwWhenAbsent)
            throw new InvalidOperationException($"Avatar {target} is not online.");
        Deliver(recipients, recipient => recipient.Self.RaiseIm(im));
    }

    internal static void JoinGroupChat(GridClient client, UUID groupId)
    {
        lock (Gate)
        {
            GroupDef group = GroupKeyed(groupId) ?? throw new InvalidOperationException($"The grid has no group {groupId}.");
            if (!IsMember(group, AccountOf(client)))
                throw new InvalidOperationException($"You are not a member of {group.Name}.");
            client.Self.JoinedGroupChats.Add(groupId);
        }
    }

    /// <summary>A line on a group's chat session or on a conference; the grid echoes it to the sender.</summary>
    internal static void SendSessionMessage(GridClient sender, string fromName, UUID sessionId, string message)
    {
        List<GridClient> recipients;
        InstantMessage im;
        lock (Gate)
        {
            AccountDef account = AccountOf(sender);
            im = new InstantMessage { FromAgentID = account.Id, FromAgentName = fromName, Message = message, Dialog = InstantMessageDialog.SessionSend, IMSessionID = sessionId };
            GroupDef? group = GroupKeyed(sessionId);
            if (group is not null)
            {
                if (!IsMember(group, account))
                    throw new InvalidOperationException($"You are not a member of {group.Name}.");
                recipients = Online.Keys.Where(c => c == sender || c.Self.JoinedGroupChats.Contains(sessionId)).ToList();
            }
            else if (Conferences.TryGetValue(sessionId, out HashSet<UUID>? participants) && participants.Contains(account.Id))
            {
                recipients = Online.Keys.Where(c => participants.Contains(c.Self.AgentID)).ToList();
            }
            else
            {
                throw new InvalidOperationException($"No chat session {sessionId} is open to {account.Name}.");
            }
        }

        Deliver(recipients, recipient => recipient.Self.RaiseIm(im));
    }

    internal static UUID StartConference(GridClient caller, IReadOnlyCollection<UUID> invitees)
    {
        lock (Gate)
        {
            UUID sessionId = UUID.Random();
            Conferences[sessionId] = new HashSet<UUID>(invitees) { AccountOf(caller).Id };
            return sessionId;
        }
    }

    internal static void SendGroupNotice(GridClient sender, UUID groupId, GroupNotice notice)
    {
        List<GridClient> recipients;
        InstantMessage im;
        lock (Gate)
        {
            AccountDef account = AccountOf(sender);
            GroupDef? group = GroupKeyed(groupId);
            if (group is null || !IsMember(group, account))
                throw new InvalidOperationException("Only members can send notices to that group.");
            im = new InstantMessage
            {
                FromAgentID = account.Id,
                FromAgentName = account.Name,
                Message = notice.Subject + "|" + notice.Message,
                Dialog = InstantMessageDialog.GroupNotice,
                IMSessionID = groupId,
                BinaryBucket = notice.AttachmentID == UUID.Zero ? Utils.EmptyBytes : notice.AttachmentID.GetBytes()
            };
            recipients = Online.Keys.Where(c => IsMember(group, c.Network.Account)).ToList();
        }

        Deliver(recipients, recipient => recipient.Self.RaiseIm(im));
    }

    /// <summary>Channel 0 reaches everyone in the region, the speaker included; nothing listens on other channels.</summary>
    internal static void LocalChat(GridClient sender, string message, int channel)
    {
        List<GridClient> recipients;
        lock (Gate)
        {
            AccountOf(sender);
            string? region = sender.Network.CurrentSim?.Name;
            recipients = channel == 0 ? Online.Keys.Where(c => c.Network.CurrentSim?.Name == region).ToList() : new List<GridClient>();
        }

        string fromName = sender.Self.Name;
        Deliver(recipients, recipient => recipient.Self.RaiseChat(fromName, message));
    }

    internal static void ReportBalance(GridClient client)
    {
        int balance;
        lock (Gate)
            balance = AccountOf(client).Balance;
        client.Self.RaiseMoney(balance, string.Empty);
    }

    internal static void GiveMoney(GridClient payer, UUID target, int amount, string description)
    {
        AccountDef account, payee;
        bool moved;
        List<GridClient> payeeClients;
        lock (Gate)
        {
            account = AccountOf(payer);
            payee = World.Accounts.FirstOrDefault(a => a.Id == target) ?? throw new ArgumentException($"The grid has no avatar {target}.", nameof(target));
            if (payee == account)
                throw new ArgumentException("An avatar cannot pay itself.", nameof(target));
            moved = amount > 0 && account.Balance >= amount;
            if (moved)
            {
                account.Balance -= amount;
                payee.Balance += amount;
            }

            payeeClients = Online.Keys.Where(c => c.Network.Account == payee).ToList();
        }

        string reason = string.IsNullOrWhiteSpace(description) ? string.Empty : " for " + description.Trim();
        if (!moved)
        {
            payer.Self.RaiseMoney(account.Balance, $"You could not pay {payee.Name} L${amount}: insufficient funds.");
            return;
        }

        payer.Self.RaiseMoney(account.Balance, $"You paid {payee.Name} L${amount}{reason}.");
        foreach (GridClient client in payeeClients)
            client.Self.RaiseMoney(payee.Balance, $"{account.Name} paid you L${amount}{reason}.");
    }

    internal static void Teleport(GridClient client, string regionName, Vector3 position)
    {
        Simulator sim;
        lock (Gate)
        {
            AccountOf(client);
            RegionDef region = World.Regions.FirstOrDefault(r => r.Name.Equals(regionName.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Teleport failed: the grid has no region named '{regionName}'.");
            sim = EnterRegion(client, region, position);
        }

        client.Objects.RaiseObjectUpdates(sim);
    }

    internal static void GoHome(GridClient client)
    {
        AccountDef account;
        lock (Gate)
            account = AccountOf(client);
        Teleport(client, account.HomeRegion, ObjectDef.ToVector(account.HomePosition));
    }

    /// <summary>Accepts a sit on an object of the client's region and answers with AvatarSitResponse shortly after.</summary>
    internal static void RequestSit(GridClient client, UUID target)
    {
        lock (Gate)
        {
            AccountOf(client);
            Simulator sim = client.Network.CurrentSim!;
            if (!sim.ObjectsPrimitives.Values.Any(p => p.ID == target))
                throw new InvalidOperationException($"Object {target} is not in {sim.Name}.");
            client.Self.RequestedSitTarget = target;
        }

        _ = Task.Run(async () =>
        {
            await Task.Delay(SitResponseDelay).ConfigureAwait(false);
            // Only a bare AvatarSitResponsePacket is raised, and the avatar's position is left as
            // it was, unlike a simulator, which seats the avatar on the object.
            client.Network.RaisePacket(new AvatarSitResponsePacket());
        });
    }

    internal static void Sit(GridClient client)
    {
        lock (Gate)
        {
            AccountOf(client);
            if (client.Self.RequestedSitTarget == UUID.Zero)
                throw new InvalidOperationException("No sit target was requested.");
        }
    }

    internal static void Stand(GridClient client)
    {
        lock (Gate)
        {
            AccountOf(client);
            client.Self.RequestedSitTarget = UUID.Zero;
        }
    }

    /// <summary>The children of one of the agent's own folders; another owner's folder has none to show.</summary>
    internal static List<InventoryBase> FolderContents(GridClient client, UUID folder, UUID owner, bool folders, bool items)
    {
        lock (Gate)
        {
            AccountDef account = AccountOf(client);
            InventoryDef inventory = account.Inventory;
            if (owner != account.Id || !inventory.Folders.Any(f => new UUID(f.Key) == folder))
                return new List<InventoryBase>();
            var contents = new List<InventoryBase>();
            if (folders)
                contents.AddRange(inventory.Folders.Where(f => ParentOf(f) == folder).Select(f => ToFolder(f, account.Id)));
            if (items)
                contents.AddRange(inventory.Items.Where(i => new UUID(i.Parent) == folder).Select(i => ToItem(i, account.Id)));
            return contents;
        }
    }

    internal static InventoryDef InventoryOf(GridClient client)
    {
        lock (Gate)
            return AccountOf(client).Inventory;
    }

    internal static UUID ParentOf(FolderDef folder) => string.IsNullOrWhiteSpace(folder.Parent) ? UUID.Zero : new UUID(folder.Parent);

    private static AccountDef AccountOf(GridClient client) =>
        client.Network.Account ?? throw new InvalidOperationException("Not connected to the grid.");

    private static bool IsMember(GroupDef group, AccountDef? account) =>
        account is not null && group.Members.Contains(account.Key, StringComparer.OrdinalIgnoreCase);

    private static GroupDef? GroupKeyed(UUID key) => World.Groups.FirstOrDefault(g => new UUID(g.Key) == key);

    private static RegionDef RegionNamed(string name) =>
        World.Regions.First(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The caller holds Gate. The avatar arrives standing, and its account keeps the new place.</summary>
    private static Simulator EnterRegion(GridClient client, RegionDef region, Vector3 position)
    {
        AccountDef account = AccountOf(client);
        account.Region = region.Name;
        account.Position = new[] { position.X, position.Y, position.Z };
        client.Self.SimPosition = position;
        client.Self.RequestedSitTarget = UUID.Zero;
        var sim = new Simulator(client, region, Online[client].SeedCapability);
        client.Network.CurrentSim = sim;
        return sim;
    }

    private static InventoryFolder ToFolder(FolderDef folder, UUID owner) =>
        new() { UUID = new UUID(folder.Key), ParentUUID = ParentOf(folder), Name = folder.Name, OwnerID = owner, PreferredType = folder.Type };

    private static InventoryItem ToItem(ItemDef item, UUID owner) => new()
    {
        UUID = new UUID(item.Key),
        ParentUUID = new UUID(item.Parent),
        Name = item.Name,
        OwnerID = owner,
        InventoryType = item.InventoryType,
        AssetType = item.AssetType,
        AssetUUID = new UUID(item.AssetKey),
        Description = item.Description
    };
}
