/*
 * Runtime tests against a TempFolder data root, each disposing its Runtime. They cover config
 * patches and their validation, secret masking, gameplay settings, the order of connection
 * accesses, server folder checks, refusal of PRO jobs without activation, and masking in the log.
 */
using System.Text.Json.Nodes;
using BrireZa.Core;

namespace BrireZa.Tests;

public class RuntimeTests
{
    [Fact]
    public async Task SaveKeepsAValidPatchAndRefusesBadValuesAndProKeys()
    {
        using var temp = new TempFolder();
        await using var runtime = new Runtime(temp.Root);
        await runtime.SaveAsync(new JsonObject { ["slotCount"] = 8 });
        Assert.Equal(8, runtime.Config.Load()["slotCount"]!.GetValue<int>());

        // Each bad value is refused with its own exact message and the two whole-section keys with
        // InvalidOperationException. The final check shows none of them changed the saved
        // slotCount.
        foreach (var (key, value, message) in new (string, JsonNode, string)[]
        {
            ("slotCount", 99, "인원은 1~16명입니다."), ("queryPort", 80, "포트는 1024~65535입니다."), ("ip", "300.1.2.3", "IPv4 주소를 입력하세요."),
        })
            Assert.Equal(message, (await Assert.ThrowsAsync<InvalidDataException>(() => runtime.SaveAsync(new JsonObject { [key] = value }))).Message);
        foreach (var key in new[] { "userGroups", "gameSettings" })
            await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.SaveAsync(new JsonObject { [key] = new JsonObject() }));
        Assert.Equal(8, runtime.Config.Load()["slotCount"]!.GetValue<int>());
    }

    [Fact]
    public void ShareSafeMasksSecretsInACopy()
    {
        var doc = new JsonObject { ["userGroups"] = new JsonArray(new JsonObject { ["name"] = "Admin", ["password"] = "p1" }), ["apiToken"] = "t", ["webhook"] = new JsonObject { ["url"] = "u" }, ["name"] = "n" };
        // The mask replaces group passwords, apiToken and the whole webhook object while names
        // stay. The last line shows the source document is untouched.
        var safe = ServerConfig.ShareSafe(doc);
        Assert.Equal("""{"userGroups":[{"name":"Admin","password":"[숨김]"}],"apiToken":"[숨김]","webhook":"[숨김]","name":"n"}""",
            safe.ToJsonString(new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        Assert.Equal("p1", doc["userGroups"]![0]!["password"]!.GetValue<string>());
    }

    [Fact]
    public void GameplaySchemaChecksRangesMinutesAndOptionsAndFillsTheDefaultPreset()
    {
        Assert.Throws<InvalidDataException>(() => GameplaySchema.Validate("playerHealthFactor", 5));
        // Ten minutes, written at 60,000,000,000 per minute, passes, while a bare 10 is refused.
        GameplaySchema.Validate("fromHungerToStarving", 10L * 60_000_000_000);
        Assert.Throws<InvalidDataException>(() => GameplaySchema.Validate("fromHungerToStarving", 10));
        Assert.Throws<InvalidDataException>(() => GameplaySchema.Validate("tombstoneMode", "Sometimes"));

        // The stored 2 comes back as the preset 1.0, and the unknown key extra is kept, so the
        // result holds each schema field plus that one key.
        var settings = GameplaySchema.EditorSettings(new JsonObject { ["gameSettings"] = new JsonObject { ["playerHealthFactor"] = 2, ["extra"] = 1 } });
        Assert.Equal(1.0, settings["playerHealthFactor"]!.GetValue<double>());
        Assert.Equal(1, settings["extra"]!.GetValue<int>());
        Assert.Equal(GameplaySchema.Fields.Length + 1, settings.Count);
    }

    [Fact]
    public async Task ConnectionAccessesListFriendFirstAndAdminLast()
    {
        using var temp = new TempFolder();
        await using var runtime = new Runtime(temp.Root);
        // The groups are stored as Admin, Guest, Friend but listed with Friend first and Admin
        // last, and the administrator entry carries the first stored group's password.
        runtime.Config.SavePatch(new JsonObject
        {
            ["userGroups"] = new JsonArray(ServerConfig.Group("Admin", true), ServerConfig.Group("Guest", false), ServerConfig.Group("Friend", false)),
        }, false);
        var groups = runtime.Config.Load()["userGroups"]!.AsArray();
        var accesses = runtime.ConnectionAccesses();
        Assert.Equal(["Friend", "Guest", "Admin"], accesses.Select(x => x.Name));
        Assert.Equal(groups[0]!["password"]!.GetValue<string>(), accesses[2].Password);
        Assert.True(accesses[2].Administrator);
    }

    [Fact]
    public async Task ConnectTakesOnlyAServerFolderAndInstallFolderMustBeAbsolute()
    {
        using var temp = new TempFolder();
        var server = Directory.CreateDirectory(temp["server"]).FullName;
        await using (var runtime = new Runtime(temp["data"]))
        {
            // A folder without the server executable is refused; an empty file of that name is
            // enough to connect.
            await Assert.ThrowsAsync<FileNotFoundException>(() => runtime.ConnectAsync(server));
            File.WriteAllText(Path.Combine(server, "enshrouded_server.exe"), "");
            await runtime.ConnectAsync(server);
            await Assert.ThrowsAsync<InvalidDataException>(() => runtime.ChangeInstallDirectoryAsync("relative/server"));
        }
        // A fresh Store on the same data folder sees the connected folder, so ConnectAsync saved
        // it to disk.
        Assert.Equal(server, new Store(temp["data"]).Current.Install);
    }

    [Fact]
    public async Task ProJobsAreRefusedWithoutActivation()
    {
        using var temp = new TempFolder();
        await using var runtime = new Runtime(temp.Root);
        var jobs = new Func<Task>[]
        {
            runtime.BackupAsync, () => runtime.RestoreAsync(temp["a.zip"]), () => runtime.DeleteBackupAsync(temp["a.zip"]),
            () => runtime.SaveBackupScheduleAsync("04:00", true), () => runtime.SaveRestartOptionsAsync([], true),
            () => runtime.AddProfileAsync("둘째"), () => runtime.ChangeProfileAsync(runtime.Profile.Id), () => runtime.NotifyAsync("시험", test: true),
        };
        // Every job fails with the same message, even switching to the profile already in use. A
        // blank key is refused, and Pro stays off.
        foreach (var job in jobs)
            Assert.Equal("PRO 활성화가 필요합니다.", (await Assert.ThrowsAsync<InvalidOperationException>(job)).Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.ActivateAsync(" "));
        Assert.False(runtime.Pro);
    }

    [Fact]
    public async Task LogMasksGroupPasswordsAndDiscordWebhooks()
    {
        using var temp = new TempFolder();
        await using var runtime = new Runtime(temp.Root);
        // Saving a patch leaves a config whose first group has a password to look up.
        await runtime.SaveAsync(new JsonObject { ["slotCount"] = 4 });
        var password = runtime.Config.Load()["userGroups"]![0]!["password"]!.GetValue<string>();
        runtime.Log("INFO", $"pw {password} hook https://discord.com/api/webhooks/1/abc");
        // Both the password and the webhook URL are replaced in the stored log text.
        Assert.Equal("pw [숨김] hook [Webhook 숨김]", runtime.Logs[^1].Text);
    }
}
