using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Xunit;

// Every client in the process shares one stand-in world, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickSL.Core.Tests;

/// <summary>
/// The test world (test-grid.json) and a session logged in to it as the program logs in, with what
/// its events raised.
/// </summary>
internal sealed class Probe
{
    public const string Ann = "aaaaaaaa-0da0-4000-8000-000000000001";
    public const string Bob = "bbbbbbbb-0000-4000-8000-000000000001";
    public const string Cara = "cccccccc-da00-4000-8000-000000000001";
    public const string Dan = "dddddddd-0000-4000-8000-000000000001";
    public const string Sailors = "99999999-0000-4000-8000-000000000001";
    public const string Gardeners = "99999999-0000-4000-8000-000000000002";
    public const string CaraMfaCode = "246810";

    [ModuleInitializer]
    internal static void UseTestWorld()
    {
        Environment.SetEnvironmentVariable("QUICKSL_STANDIN_GRID", Path.Combine(AppContext.BaseDirectory, "test-grid.json"));
        // The inventory cache lives in the application-data folder; keep it out of the user's.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("quicksl-appdata").FullName);
    }

    private static readonly ConcurrentBag<QuickSlSession> Sessions = new();

    public Probe()
    {
        Sessions.Add(Session);
        Session.StatusChanged += Status.Enqueue;
        Session.InstantMessageReceivedDetailed += (key, name, message) => Ims.Enqueue((key, name, message));
        Session.LocalChatReceivedDetailed += (key, name, message, _) => Local.Enqueue((key, name, message));
        Session.InventoryConversationLine += (key, name, line) => InventoryLines.Enqueue((key, name, line));
        Session.BalanceChanged += Balances.Enqueue;
        Session.MoneyReceivedDetailed += (id, name, amount, _) => Money.Enqueue((name, amount));
    }

    public QuickSlSession Session { get; } = new();
    public ConcurrentQueue<string> Status { get; } = new();
    public ConcurrentQueue<(string Key, string Name, string Message)> Ims { get; } = new();
    public ConcurrentQueue<(string Key, string Name, string Message)> Local { get; } = new();
    public ConcurrentQueue<(string Key, string Name, string Line)> InventoryLines { get; } = new();
    public ConcurrentQueue<int> Balances { get; } = new();
    public ConcurrentQueue<(string Name, int Amount)> Money { get; } = new();

    public static async Task<Probe> LoginAsync(string firstName)
    {
        var probe = new Probe();
        string password = firstName.ToLowerInvariant() + "-pw";
        Assert.True(await probe.Session.LoginAsync(firstName + " Tester", password, firstName == "Cara" ? CaraMfaCode : null));
        return probe;
    }

    /// <summary>Ends every session a test logged in, so presence does not leak into the next test.</summary>
    public static void LogoutAll()
    {
        while (Sessions.TryTake(out QuickSlSession? session))
            session.Logout();
    }

    public static async Task WaitForAsync(Func<bool> condition, int seconds = 10)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < seconds * 1000, "Timed out waiting.");
            await Task.Delay(50);
        }
    }
}

public abstract class GridTest : IDisposable
{
    public void Dispose() => Probe.LogoutAll();
}
