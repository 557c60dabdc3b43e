/*
 * Round-trips a profile backup through password sealing and restore, and checks what validation
 * refuses. Sample builds one account with a DNS code, one panel-managed account and four data
 * files. The tests seal it, open it, apply it to a fresh state, and compare accounts, libraries,
 * PIN and player preferences. The binding test moves codes between a bindings file and a staged
 * folder, and the theory breaks one part at a time to show that each part is checked.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PrilaTra.Core;

namespace PrilaTra.Tests.Profile;

public class BackupTests
{
    /// <summary>
    /// File names embed Hex. The managed account's id is derived from "panel-7", which is what lets
    /// the Managed map below pass validation.
    /// </summary>
    static readonly string Hex = ProtectedRecent.Hash("home"), Panel = ProviderPanel.AccountId("panel-7");
    static readonly PlayerPreferences Player = new(900, 7, 40, true, false, false, "fa", "en", 1.1, 1.2, 1.3, 1.4, 5, true, 90);

    /// <summary>A backup in the shape Skin.CaptureBackup gives it: one account with a DNS code, one panel-managed.</summary>
    static WindowsBackup Sample()
    {
        var state = new AppState();
        // LastPlaylistUpdatedUtc and PreferredPlayerPath are set here so the restore test can show
        // that both are cleared.
        state.Accounts.Add(new AccountProfile { Id = "home", LastPlaylistUpdatedUtc = DateTime.UtcNow, Settings = { M3uUrl = "http://provider.example/list.m3u", PreferredPlayerPath = "vlc.exe" } });
        state.Accounts.Add(new AccountProfile { Id = Panel, PanelManaged = true });
        state.Library("home").FavoriteIds.Add("x");
        Player.Apply(state);
        var options = new Options(); options.SetPin("4219");
        // The protected-history file holds a JSON list and the other three hold objects. Two
        // theory cases swap these shapes to show each kind is checked.
        List<BackupFile> files = [new($"galreto-favorite-shelves/{Hex}-{Hex}.bin", "{}"u8.ToArray()), new($"galreto-favorites/{Hex}.bin", "{}"u8.ToArray()),
            new($"galreto-history/{Hex}.bin", "{}"u8.ToArray()), new($"galreto-protected-history/{Hex}-{Hex}.bin", "[]"u8.ToArray())];
        // Accounts are serialized with their runtime type. "home" has a six-digit code and Panel
        // maps to "panel-7", so the sample passes Validate as it stands.
        return new WindowsBackup(1, "home", JsonSerializer.SerializeToElement(state.Accounts, state.Accounts.GetType()), JsonSerializer.SerializeToElement(state.AccountLibraries),
            options, files, new() { ["home"] = "123456" }, new() { [Panel] = "panel-7" }, PlayerPreferences.From(state));
    }

    [Fact]
    public void A_backup_sealed_with_a_password_opens_only_with_it_and_restores_the_accounts()
    {
        var backup = Sample();
        ProfileRestore.Validate(backup);
        var plain = JsonSerializer.SerializeToUtf8Bytes(backup);
        var sealedBytes = BackupEnvelope.Transform(plain, "correct horse", true);
        // Sealing the same bytes with the same password twice gives different output, so a sealed
        // file cannot be matched against a known result.
        Assert.NotEqual(sealedBytes, BackupEnvelope.Transform(plain, "correct horse", true));
        // A password one character short fails the cryptographic check instead of producing
        // garbled JSON.
        Assert.ThrowsAny<CryptographicException>(() => BackupEnvelope.Transform(sealedBytes, "correct hors", false));

        var opened = JsonSerializer.Deserialize<WindowsBackup>(BackupEnvelope.Transform(sealedBytes, "correct horse", false))!;
        ProfileRestore.Validate(opened);
        Assert.True(opened.Preferences.CheckPin("4219"));
        Assert.Equal(backup.Files.Select(f => f.Path), opened.Files.Select(f => f.Path));
        var state = new AppState();
        ProfileRestore.ApplyAccounts(state, opened);
        Assert.Equal("home", state.SelectedAccountId);
        Assert.Equal(["x"], state.Library("home").FavoriteIds);
        // A restored account fetches its playlist again and forgets this machine's player path.
        Assert.Equal(("http://provider.example/list.m3u", "", null), (state.Account.M3uUrl, state.Account.PreferredPlayerPath, state.Accounts[0].LastPlaylistUpdatedUtc));
        Assert.Equal(Player, PlayerPreferences.From(state));
    }

    [Fact]
    public void A_sealed_backup_refuses_an_empty_password_a_cut_file_and_a_changed_byte()
    {
        var sealedBytes = BackupEnvelope.Transform("{}"u8.ToArray(), "pw", true);
        // An empty password, and a file cut by two bytes, are both refused as malformed with
        // InvalidDataException. A flipped bit in a file of full length fails the cryptographic
        // check instead.
        Assert.Throws<InvalidDataException>(() => BackupEnvelope.Transform(sealedBytes, "", false));
        Assert.Throws<InvalidDataException>(() => BackupEnvelope.Transform(sealedBytes[..^2], "pw", false));
        sealedBytes[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => BackupEnvelope.Transform(sealedBytes, "pw", false));
    }

    [Fact]
    public void DNS_codes_and_panel_bindings_go_into_the_backup_and_are_staged_back()
    {
        using var temp = new TempFolder();
        // "typed" has no six-digit code, Panel has a code although it is managed, and "home2" is
        // not the id derived from "panel-9". Export drops all three.
        temp.File("galreto-provider-bindings.json", JsonSerializer.Serialize(new ProviderBindings
        {
            Codes = { ["home"] = "123456", [Panel] = "654321", ["typed"] = "12 34" },
            Managed = { [Panel] = "panel-7", ["home2"] = "panel-9" },
        }));
        var codes = ProviderBindingBackup.ExportManualCodes(temp.Path);
        var managed = ProviderBindingBackup.ExportManaged(temp.Path);
        Assert.Equal(new Dictionary<string, string> { ["home"] = "123456" }, codes);
        Assert.Equal(new Dictionary<string, string> { [Panel] = "panel-7" }, managed);

        var stage = Path.Combine(temp.Path, "stage");
        // Staging into a new folder and exporting from it again returns the same two maps.
        ProviderBindingBackup.StageManualCodes(stage, codes, managed);
        Assert.Equal(codes, ProviderBindingBackup.ExportManualCodes(stage));
        Assert.Equal(managed, ProviderBindingBackup.ExportManaged(stage));
        // A key with a parent-folder step and a code on a managed account are both refused.
        Assert.Throws<InvalidDataException>(() => ProviderBindingBackup.StageManualCodes(stage, new() { ["../home"] = "123456" }));
        Assert.Throws<InvalidDataException>(() => ProviderBindingBackup.StageManualCodes(stage, new() { [Panel] = "123456" }, managed));
    }

    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;
    /// <summary>
    /// Appends one raw JSON row to the accounts array and keeps the existing rows unchanged.
    /// </summary>
    static JsonElement WithAccount(JsonElement accounts, string row) => Json("[" + string.Join(",", accounts.EnumerateArray().Select(a => a.GetRawText()).Append(row)) + "]");

    [Theory]
    [InlineData("version 2")]
    [InlineData("accounts not a list")]
    [InlineData("id twice in other case")]
    [InlineData("id with a slash")]
    [InlineData("account without settings")]
    [InlineData("account without an id")]
    [InlineData("selected unknown")]
    [InlineData("library of unknown account")]
    [InlineData("code of five digits")]
    [InlineData("managed key not derived from its panel id")]
    [InlineData("code and managed on one account")]
    [InlineData("PIN hash of 16 bytes")]
    [InlineData("PIN salt not base64")]
    [InlineData("preference null")]
    [InlineData("old zigma- folder")]
    [InlineData("path with ..")]
    [InlineData("same path in other case")]
    [InlineData("protected history not a list")]
    [InlineData("favorites not an object")]
    public void A_backup_with_a_bad_part_is_refused(string fault)
    {
        var b = Sample();
        // Files[1] is the favorites file. Several cases build a one-file list from it.
        var first = b.Files[1];
        b = fault switch
        {
            "version 2" => b with { Version = 2 },
            "accounts not a list" => b with { Accounts = Json("{}") },
            "id twice in other case" => b with { Accounts = WithAccount(b.Accounts, """{"Id":"HOME","Settings":{}}""") },
            "id with a slash" => b with { Accounts = WithAccount(b.Accounts, """{"Id":"a/b","Settings":{}}""") },
            "account without settings" => b with { Accounts = WithAccount(b.Accounts, """{"Id":"other"}""") },
            "account without an id" => b with { Accounts = WithAccount(b.Accounts, """{"Settings":{}}""") },
            "selected unknown" => b with { Selected = "other" },
            "library of unknown account" => b with { Libraries = Json("""{"other":{}}""") },
            "code of five digits" => b with { ManualCodes = new() { ["home"] = "12345" } },
            "managed key not derived from its panel id" => b with { Managed = new() { [Panel] = "panel-8" } },
            "code and managed on one account" => b with { ManualCodes = new() { [Panel] = "123456" } },
            "PIN hash of 16 bytes" => Set(b, o => o.PinHash = Convert.ToBase64String(new byte[16])),
            "PIN salt not base64" => Set(b, o => o.PinSalt = "not base64!"),
            "preference null" => Set(b, o => o.MenuLanguage = null!),
            "old zigma- folder" => b with { Files = [first with { Path = "zigma-" + first.Path["galreto-".Length..] }] },
            "path with .." => b with { Files = [first with { Path = $"galreto-history/../galreto-favorites/{Hex}.bin" }] },
            "same path in other case" => b with { Files = [first, first with { Path = first.Path.ToLowerInvariant() }] },
            "protected history not a list" => b with { Files = [b.Files[3] with { Data = "{}"u8.ToArray() }] },
            _ => b with { Files = [first with { Data = "[]"u8.ToArray() }] },
        };
        // Every fault must fail with InvalidDataException, not with any other exception type.
        Assert.Throws<InvalidDataException>(() => ProfileRestore.Validate(b));
    }

    /// <summary>
    /// Changes the Options object in place and returns the same backup. Each case starts from a
    /// fresh Sample, so the change does not reach other cases.
    /// </summary>
    static WindowsBackup Set(WindowsBackup b, Action<Options> change) { change(b.Preferences); return b; }
}
