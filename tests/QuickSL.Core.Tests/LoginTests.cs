/*
 * Checks three login outcomes against the test world. A correct password logs in. A wrong one
 * fails with error key "key". An account with MFA first fails with "mfa_challenge", then succeeds
 * with its code and yields an MFA hash.
 */
using Xunit;

namespace QuickSL.Core.Tests;

public class LoginTests : GridTest
{
    [Fact]
    public async Task Login_AcceptsThePasswordRefusesAWrongOneAndAsksForTheMfaCode()
    {
        var ann = new Probe();
        Assert.True(await ann.Session.LoginAsync("Ann Tester", "ann-pw"));
        Assert.Equal("Ann Tester", ann.Session.AvatarName);
        Assert.True(ann.Session.HasLoginSession);
        Assert.Contains("Logged in as Ann Tester.", ann.Status);

        var wrong = new Probe();
        Assert.False(await wrong.Session.LoginAsync("Bob Tester", "not-bob-pw"));
        Assert.False(wrong.Session.HasLoginSession);
        Assert.Equal("key", wrong.Session.LastLoginErrorKey);
        Assert.Contains("password", wrong.Session.LastLoginMessage);

        var cara = new Probe();
        Assert.False(await cara.Session.LoginAsync("Cara Tester", "cara-pw"));
        Assert.Equal("mfa_challenge", cara.Session.LastLoginErrorKey);
        Assert.True(await cara.Session.LoginAsync("Cara Tester", "cara-pw", Probe.CaraMfaCode));
        string? hash = cara.Session.LastMfaHash;
        Assert.False(string.IsNullOrEmpty(hash));

        var trusted = new Probe();
        // A fresh session passes the saved hash with no code, and the test expects it to log in
        // without facing the challenge again.
        Assert.True(await trusted.Session.LoginAsync("Cara Tester", "cara-pw", null, hash));
        Assert.True(trusted.Session.HasLoginSession);
    }
}
