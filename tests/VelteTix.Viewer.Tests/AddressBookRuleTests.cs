using VelteTix.Shared.Localization;

namespace VelteTix.Viewer.Tests;

/// <summary>The rules the address-book jobs rest on.</summary>
public sealed class AddressBookRuleTests : IClassFixture<TestHome>
{
    /// <summary>
    /// Sixty-four hex characters, the full length of a SHA-256 fingerprint; the tests shorten or
    /// reformat it to reach each refusal.
    /// </summary>
    private const string Pin = "AB12CD34EF56AB12CD34EF56AB12CD34EF56AB12CD34EF56AB12CD34EF56AB12";

    /// <summary>
    /// xUnit builds a new instance for every test, so TestHome.Fresh runs before each one.
    /// </summary>
    public AddressBookRuleTests() => TestHome.Fresh();

    [Fact]
    public void FolderPathsAreNormalisedNestedAndRefused()
    {
        // Both slash kinds split the path, blanks around each part are trimmed and empty parts are
        // dropped, which leaves two parts joined by "/".
        Assert.Equal("Office/Floor 2", Phonebook.Folder(@" /Office\\ Floor 2 // "));
        Assert.Equal("", Phonebook.Folder(null));
        Assert.Equal(("Office", ""), (Phonebook.Parent("Office/Floor 2"), Phonebook.Parent("Office")));
        // Within ignores case and counts a folder as within itself. The empty folder is the root
        // and holds every folder.
        Assert.True(Phonebook.Within("Office/Floor 2", "office"));
        Assert.True(Phonebook.Within("Office", "Office"));
        Assert.True(Phonebook.Within("Office", ""));
        // Folders match by whole parts, so "Office2" is not inside "Office" although it starts
        // with it.
        Assert.False(Phonebook.Within("Office2", "Office"));
        Assert.False(Phonebook.Within("Office", "Office/Floor 2"));
        // Each of these is refused: a ".." part, nine levels, a 65-character part, and a tab
        // character.
        foreach (var bad in new[] { "Office/..", "a/b/c/d/e/f/g/h/i", new string('x', 65), "Tab\there" })
            Assert.Throws<ArgumentException>(() => Phonebook.Folder(bad));
    }

    [Fact]
    public void ImportRefusesOtherFilesAndEntriesThatCouldNotBeSaved()
    {
        var file = Path.GetTempFileName();
        try
        {
            Phonebook.Export(file, [new() { Name = "Office PC", Host = "192.168.1.20", Port = 5900, Username = "admin", Fingerprint = Pin }], []);
            // The Replace calls only bite if Export writes "Port": 5900 with exactly this spacing.
            // If they stop matching, the unchanged file imports and the test fails.
            foreach (var other in new[] { "not json", """{"Format":"other","Version":1,"Computers":[],"Folders":[]}""",
                File.ReadAllText(file).Replace("\"Port\": 5900", "\"Port\": 70000"), File.ReadAllText(file).Replace(Pin, "ABC") })
            {
                File.WriteAllText(file, other);
                Assert.Throws<InvalidDataException>(() => Phonebook.Import(file));
            }
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void ConnectionPropertiesRefuseIncompleteConnections()
    {
        var refusals = UiThread.Run(() =>
        {
            string Refusal(Computer source, Action<Dictionary<string, Control>> edit)
            {
                using var form = new ConnectionForm(source);
                var controls = All(form).ToList();
                var named = controls.Where(c => c.Name.Length > 0).ToDictionary(c => c.Name);
                // The gateway host and port boxes have no Name. They are taken as the text boxes
                // under gatewayEnabled's parent, host first.
                var gateway = controls.OfType<TextBox>().Where(t => t.Parent == named["gatewayEnabled"].Parent).ToArray();
                named["gatewayHost"] = gateway[0];
                named["gatewayPort"] = gateway[1];
                named["useDefault"] = controls.OfType<CheckBox>().First(b => b.Text == "Use default port");
                // A valid direct connection is filled in first, so each edit below breaks exactly
                // one rule.
                named["connectionUsername"].Text = "admin";
                named["serverFingerprint"].Text = Pin;
                named["connectionHost"].Text = "192.168.1.20";
                edit(named);
                try { form.ReadValues(); return "accepted"; }
                catch (ArgumentException error) { return error.Message; }
            }
            Computer direct = new();
            // In order: bad host, port over 65535, fingerprint one short, blank user, gateway
            // without port and fingerprint, ".." folder, and a cloud entry with no grant. The last
            // case shows a lower-case fingerprint with a colon is still accepted.
            return new[]
            {
                Refusal(direct, c => c["connectionHost"].Text = "bad host!"),
                Refusal(direct, c => { ((CheckBox)c["useDefault"]).Checked = false; c["connectionPort"].Text = "70000"; }),
                Refusal(direct, c => c["serverFingerprint"].Text = Pin.Substring(1)),
                Refusal(direct, c => c["connectionUsername"].Text = " "),
                Refusal(direct, c => { ((CheckBox)c["gatewayEnabled"]).Checked = true; c["gatewayHost"].Text = "gw.example"; }),
                Refusal(direct, c => c["connectionGroup"].Text = "Office/.."),
                Refusal(new Computer { CloudConnection = true, CloudServerId = "s1" }, _ => { }),
                Refusal(direct, c => c["serverFingerprint"].Text = Pin.ToLowerInvariant().Insert(2, ":")),
            };
        });
        Assert.Equal(new[]
        {
            "Enter a valid IP address or DNS name.", "Enter a valid TCP port.",
            "Paste the server's complete SHA-256 fingerprint under ZALDEREN Security.", "Enter the server user name under ZALDEREN Security.",
            "Enter a valid gateway address, port and complete SHA-256 fingerprint.", "A folder name must be 1 to 64 characters and cannot be '.' or '..'.",
            "This saved Internet connection is incomplete. Revoke it and pair again with its owner.", "accepted",
        }, refusals);
    }

    [Fact]
    public void TextsFallBackToEnglish()
    {
        try
        {
            // The selected language is held statically, so the finally block puts English back for
            // the tests that follow.
            UiText.Select("de", false);
            // A text missing from the selected language comes back unchanged.
            Assert.Equal("A text no language has", UiText.T("A text no language has"));
            // An unknown language code falls back to the English texts.
            UiText.Select("xx", false);
            Assert.Equal("All computers", UiText.T("All computers"));
        }
        finally { UiText.Select("en", false); }
    }

    [Fact]
    public void OnlyAKnownModeAndAPlainIdentifierAreHandedOver()
    {
        // A 32-character hex identifier and a null identifier pass. An unknown mode, a space, an
        // empty string, 65 characters and a non-ASCII letter do not.
        Assert.True(ViewerUiInstance.Valid(new("310e93019c6c49208ab2a45d3c672603", "files")));
        Assert.True(ViewerUiInstance.Valid(new(null, "control")));
        Assert.False(ViewerUiInstance.Valid(new("abc", "format-disk")));
        Assert.False(ViewerUiInstance.Valid(new("abc def", "view")));
        Assert.False(ViewerUiInstance.Valid(new("", "view")));
        Assert.False(ViewerUiInstance.Valid(new(new string('a', 65), "view")));
        Assert.False(ViewerUiInstance.Valid(new("é", "view")));
    }
}
