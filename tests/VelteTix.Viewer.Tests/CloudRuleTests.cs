using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using static VelteTix.Viewer.Tests.CloudTests;

namespace VelteTix.Viewer.Tests;

/// <summary>The rules the cloud jobs rest on.</summary>
public class CloudRuleTests : IClassFixture<TestHome>
{
    public CloudRuleTests() => TestHome.Fresh();

    /// <summary>
    /// Round-trips any object through the serializer to obtain a JsonElement.
    /// </summary>
    static JsonElement Json(object value) => JsonDocument.Parse(JsonSerializer.Serialize(value)).RootElement;

    [Fact]
    public void PlanQuoteParseRefusesAnInvalidOrIncompleteQuote()
    {
        // Times are in milliseconds, so expiresAt at now + 60 000 is one minute ahead.
        long now = 1_700_000_000_000;
        // Builds a valid pcs5 to pcs10 upgrade quote. A name with a value overrides that field,
        // and a null value removes it.
        JsonElement Quote(string name = "", object? value = null, string current = "pcs5", string kind = "upgrade")
        {
            var quote = new Dictionary<string, object?>
            {
                ["quoteId"] = Guid.NewGuid().ToString(), ["currentPlan"] = current, ["targetPlan"] = "pcs10", ["kind"] = kind, ["amountDue"] = 500,
                ["annualAmount"] = 3995, ["currency"] = "usd", ["effectiveAt"] = now, ["expiresAt"] = now + 60_000, [name] = value
            };
            // The default call adds a "" key with a null value; this line removes it again.
            quote.Remove(value is null ? name : "");
            return Json(quote);
        }
        Assert.Equal("pcs10", CloudPlanQuote.Parse(Quote(), "pcs10", now).TargetPlan);
        // Each row breaks one field: a non-GUID id, another target, a current plan equal to the
        // target, another currency, another annual amount, amount due above the annual amount, a
        // mismatched kind, expiry not after now, expiry 700 s away, amount as text, and no expiry.
        foreach (var (name, value) in new (string, object?)[]
                 {
                     ("quoteId", "Q-1"), ("targetPlan", "pcs20"), ("currentPlan", "pcs10"), ("currency", "eur"), ("annualAmount", 4000),
                     ("amountDue", 4000), ("kind", "downgrade"), ("expiresAt", now), ("expiresAt", now + 700_000), ("amountDue", "500"), ("expiresAt", null)
                 })
            Assert.Throws<InvalidDataException>(() => CloudPlanQuote.Parse(Quote(name, value), "pcs10", now));
        // A pcs20 to pcs10 downgrade must not charge anything now.
        Assert.Throws<InvalidDataException>(() => CloudPlanQuote.Parse(Quote("amountDue", 100, "pcs20", "downgrade"), "pcs10", now));
    }

    [Fact]
    public void TwoFactorSetupDetailsAndRecoveryCodesAreChecked()
    {
        string key = new('A', 32);
        static CloudActivationResult Setup(string key, string uri) => new() { MfaSetupRequired = true, Secret = key, OtpauthUri = uri };
        // Passes: a 32-character base32 secret equal to the otpauth URI's secret. Refused: a
        // 31-character secret, another scheme, and a URI secret differing in one character.
        CloudMfaForm.ValidateProvisioning(Setup(key, $"otpauth://totp/ZALDEREN:ann%40example.com?secret={key}&issuer=ZALDEREN"));
        foreach (var (secret, uri) in new[] { (key[1..], "otpauth://totp/x?secret=" + key[1..]), (key, "https://totp/x?secret=" + key), (key, "otpauth://totp/x?secret=B" + key[1..]) })
            Assert.Throws<InvalidDataException>(() => CloudMfaForm.ValidateProvisioning(Setup(secret, uri)));
        string[] good = Enumerable.Repeat("ABCD-EFGH-IJKL", 10).ToArray();
        UiThread.Run(() =>
        {
            // Ten identical codes pass. Four codes, one code with only two groups, and one code
            // using spaces are refused.
            foreach (string[] codes in new[] { good[..4], [.. good[1..], "ABCD-EFGH"], [.. good[1..], "ABCD EFGH IJKL"] })
                Assert.Throws<InvalidDataException>(() => new CloudRecoveryCodesForm(codes));
            return true;
        });
    }

    [Fact]
    public void OpenBillingRefusesAnAddressOutsideStripeOverHttps()
    {
        // Refused: plain http, a non-default port, user info in the address, and a host that only
        // begins with the billing name. An answer without url is refused too.
        foreach (string url in new[] { "http://checkout.stripe.com/c/1", "https://checkout.stripe.com:8443/c/1", "https://ann@billing.stripe.com/p/1", "https://checkout.stripe.com.example.net/c/1" })
            Assert.Throws<InvalidDataException>(() => CloudWorkspace.OpenBilling(Json(new { url })));
        Assert.Throws<InvalidDataException>(() => CloudWorkspace.OpenBilling(Json(new { link = "https://checkout.stripe.com/c/1" })));
    }

    [Fact]
    public void AccountIdentityIsRestoredOnlyForTheSameSession()
    {
        using var cloud = StartCloud(out _);
        UiThread.Run(async () =>
        {
            using var workspace = await SignedIn(cloud, "id@example.com");
            string subject = workspace.AccountId, session = workspace.Account.Session;
            workspace.SaveAccount("id@example.com", session);
            await workspace.EnsureAccountIdentityAsync();
            Assert.Equal(subject, CloudAccountStore.Load().Subject);
            workspace.SaveAccount("id@example.com", session);
            // The account is switched while the check is in flight. The late answer must not stamp
            // the old subject onto the new session, and the next check refuses.
            var pending = workspace.EnsureAccountIdentityAsync();
            workspace.SaveAccount("other@example.com", "another-session");
            await pending;
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => workspace.EnsureAccountIdentityAsync());
            Assert.Equal("", CloudAccountStore.Load().Subject);
        }, 60);
    }

    [Fact]
    public void OpenWithoutAnActivePlanShowsTheAccountDialogInstead()
    {
        using var cloud = StartCloud(out _);
        var shown = new List<string>();
        // Every dialog is recorded by type name and closed, so the test sees which form Open
        // chose.
        UiThread.Answer = form => { shown.Add(form.GetType().Name); form.Close(); return true; };
        UiThread.Run(async () =>
        {
            (await SignedIn(cloud, "un@example.com")).Dispose();
            using var main = new MainForm(null, "control");
            main.Show();
            await Call(main, "Open", new Computer { Name = "Desk", Host = "127.0.0.1", Fingerprint = new string('C', 64) });
        }, 60);
        // Open asked the cloud for the licence before showing the account dialog.
        cloud.WaitFor("GET /licence 200");
        Assert.Equal(["CloudAccountForm"], shown);
    }

    [Fact]
    public void ManagedComputerListIsRefusedWhenUnverifiableAndAdoptsOnlyMatchingComputers()
    {
        string pin = new('A', 64);
        CloudComputer Item(string id, string kind = "cloud", string? fingerprint = null) =>
            new() { ServerId = id, GrantId = "g" + id, Fingerprint = fingerprint ?? pin, Kind = kind, Name = "PC " + id, Host = "10.0.0.9", Port = 5000 };
        UiThread.Run(() =>
        {
            using var main = new MainForm(null, "control");
            var book = Field<List<Computer>>(main, "computers");
            void Apply(string account, params CloudComputer[]? items) => typeof(MainForm).GetMethod("ApplyManagedComputerList", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(main, [account, items]);
            // Refused lists: none at all, a short fingerprint, an unknown kind, a server id given
            // twice, and a blank id. Reflection wraps each InvalidDataException in a
            // TargetInvocationException.
            foreach (var items in new CloudComputer[]?[] { null, [Item("1", fingerprint: "AB12")], [Item("1", "vpn")], [Item("1"), Item("1", "direct")], [Item(" ")] })
                Assert.IsType<InvalidDataException>(Assert.Throws<TargetInvocationException>(() => Apply("acct", items)).InnerException);

            // local already holds server 2 with the same grant, so it is kept as it is and not
            // marked managed. stranger has server 3 with another grant, so a separate entry is
            // added for 3.
            var local = new Computer { Name = "My desk", Host = "192.168.1.5", Port = 4899, Fingerprint = pin, CloudServerId = "2", CloudGrantId = "g2" };
            var stranger = new Computer { Name = "Other", Host = "192.168.1.6", Fingerprint = pin, CloudServerId = "3", CloudGrantId = "other grant" };
            book.AddRange([local, stranger]);
            Apply("acct", Item("1"), Item("2", "direct"), Item("3", "direct"));
            var added = book.Single(c => c.CloudServerId == "1");
            var route = book.Single(c => c.CloudServerId == "3" && c != stranger);
            Assert.Equal(("192.168.1.5", 4899, ""), (local.Host, local.Port, local.ManagedAccountId));
            Assert.Equal(("ZALDEREN cloud", "cloud", "acct"), (added.Host, added.Authentication, added.ManagedAccountId));
            Assert.Equal(("10.0.0.9", 5000, "acct"), (route.Host, route.Port, route.ManagedAccountId));

            // A changed fingerprint keeps the saved pin and flags "Identity changed". Server 3 is
            // missing from this list, so its managed entry goes.
            Apply("acct", Item("1", fingerprint: new string('B', 64)), Item("2", "direct"));
            Assert.Equal((pin, "Identity changed"), (added.Fingerprint, Field<Dictionary<Computer, string>>(main, "availability")[added]));
            Assert.DoesNotContain(route, book);
            // A list for another account drops every entry managed for acct and leaves the
            // unmanaged ones.
            Apply("another account");
            Assert.Equal(new[] { local, stranger }, book);
            return true;
        });
    }

    [Fact]
    public async Task ScanShowsEachCloudComputersPresence()
    {
        string pin = new('A', 64);
        var pcs = new[] { "on", "off", "moved", "gone" }.Select(id => new Computer { Name = id, CloudConnection = true, CloudServerId = id, CloudGrantId = id, Fingerprint = pin }).ToArray();
        // "on" matches even with a lower-case fingerprint. "gone" answers with another grant id,
        // so access counts as not available.
        CloudComputer[] presence = [new() { ServerId = "on", GrantId = "on", Fingerprint = pin.ToLowerInvariant(), Online = true }, new() { ServerId = "off", GrantId = "off", Fingerprint = pin },
            new() { ServerId = "moved", GrantId = "moved", Fingerprint = new('B', 64), Online = true }, new() { ServerId = "gone", GrantId = "revoked", Fingerprint = pin }];
        // The direct probe throws, so any direct check would fail the test; all four computers are
        // cloud entries.
        async Task<string[]> Scan(Func<CancellationToken, Task<CloudComputer[]>> cloud) =>
            (await ConnectionAvailability.ScanAsync(pcs, cloud, (_, _) => throw new InvalidOperationException())).OrderBy(s => Array.IndexOf(pcs, s.Key)).Select(s => s.Value).ToArray();
        Assert.Equal(["Online", "Offline", "Identity changed", "Access not available"], await Scan(_ => Task.FromResult(presence)));
        // Without a cloud query the computer counts as signed out, the same as an
        // UnauthorizedAccessException.
        Assert.Equal("Sign in required", (await Scan(null!))[0]);
        Assert.Equal("Sign in required", (await Scan(_ => throw new UnauthorizedAccessException()))[0]);
        Assert.Equal("Cloud status unavailable", (await Scan(_ => throw new IOException()))[0]);
    }

    [Fact]
    public async Task AFailedAnswerWhoseBodyIsNotAnObjectIsReportedByItsStatus()
    {
        // A raw listener answers 503 with a JSON array body. No error text can be read from an
        // array, so the message must fall back to the status code.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Environment.SetEnvironmentVariable("VELTETIX_CLOUD_URL", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
        var answered = Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            var stream = client.GetStream();
            stream.Read(new byte[65536], 0, 65536);
            byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 503 Service Unavailable\r\nContent-Type: application/json\r\nContent-Length: 2\r\nConnection: close\r\n\r\n[]");
            stream.Write(answer, 0, answer.Length);
        });
        using var workspace = new CloudWorkspace();
        var error = await Assert.ThrowsAsync<IOException>(() => workspace.Api.LicenceAsync());
        Assert.Equal("The ZALDEREN cloud service refused the request (503).", error.Message);
        await answered;
        listener.Stop();
    }
}
