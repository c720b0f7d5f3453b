/*
 * Exercises the host's SD-card file operations and its two backup paths, password entries to an SD
 * backup file and the host identity to the stick, by sending requests through Host against a stick
 * process. Each test starts with Stick.StartReadyAsync, which stops any earlier stick, deletes the
 * host identity and provisions, pairs and unlocks a fresh stick with Stick.Pin. Each test
 * therefore starts from an empty vault and a new identity. Refusals show up in two ways: as host
 * errors read with Host.Error, or as a status inside a successful answer.
 */
using System.Text.Json;
using Xunit;

namespace SolraNo.NativeHost.Tests;

public class SdAndIdentityTests
{
    private const string Port = Stick.Port;

    [Fact]
    public async Task Sd_list_and_read_a_CSV_file_from_the_card_in_chunks()
    {
        await Stick.StartReadyAsync();
        var content = new byte[3000];
        // Seeding Random with 7 gives the same 3000 bytes on every run, so a mismatch can be
        // reproduced.
        new Random(7).NextBytes(content);
        // The stick process runs with TestDir.Root as its working directory, so files placed in
        // its "sd" folder are the card's contents.
        Directory.CreateDirectory(Path.Combine(TestDir.Root, "sd"));
        File.WriteAllBytes(Path.Combine(TestDir.Root, "sd", "export.csv"), content);
        // A non-CSV file on the card checks that the listing filters by type and does not just
        // return the whole folder.
        File.WriteAllText(Path.Combine(TestDir.Root, "sd", "notes.txt"), "not listed");

        var files = await Host.Ok("sd_list_files", new { port = Port });
        Assert.Contains("export.csv", files.GetProperty("files").EnumerateArray().Select(f => f.GetString()));
        Assert.DoesNotContain("notes.txt", files.GetProperty("files").EnumerateArray().Select(f => f.GetString()));

        var read = await Host.Ok("sd_read_file", new { port = Port, filename = "export.csv" });
        Assert.Equal(3000, read.GetProperty("size").GetInt32());
        // The file comes back base64-encoded, and comparing every byte checks that the chunks were
        // joined in order with nothing lost or repeated.
        Assert.Equal(content, Convert.FromBase64String(read.GetProperty("data_b64").GetString()!));
        Assert.Contains("File not found", await Host.Error("sd_read_file", new { port = Port, filename = "missing.csv" }));
        // A name that climbs out of the card folder with "../" is refused before any read takes
        // place.
        Assert.Contains("Invalid filename", await Host.Error("sd_read_file", new { port = Port, filename = "../x.csv" }));
    }

    [Fact]
    public async Task Sd_backup_refuses_a_wrong_password_and_the_right_one_restores_the_entries()
    {
        await Stick.StartReadyAsync();
        await Host.Ok("store_password", new { port = Port, domain = "a.example", username = "u", password = "pw-a" });
        await Host.Ok("store_password", new { port = Port, domain = "b.example", username = "u", password = "pw-b" });

        var created = await Host.Ok("sd_backup_create", new { port = Port, password = "backup-pw" });
        string filename = created.GetProperty("filename").GetString()!;
        // The count matches the two entries stored above, so the backup holds every entry in the
        // vault.
        Assert.Equal(2, created.GetProperty("count").GetInt32());
        Assert.Contains(filename, (await Host.Ok("sd_backup_list", new { port = Port })).GetProperty("files")
            .EnumerateArray().Select(f => f.GetString()));

        // The vault is emptied first, so the restored count can only come from the backup file.
        await Host.Ok("delete_all_entries", new { port = Port });
        // The wrong password is tried before the right one; the later successful restore shows
        // that a failed attempt leaves the backup usable.
        Assert.Contains("Wrong backup password",
            await Host.Error("sd_backup_restore", new { port = Port, password = "wrong", filename }));
        var restored = await Host.Ok("sd_backup_restore", new { port = Port, password = "backup-pw", filename });
        Assert.Equal(2, restored.GetProperty("entries_restored").GetInt32());
        Assert.Equal("pw-b", (await Host.Ok("get_password", new { port = Port, domain = "b.example" }))
            .GetProperty("password").GetString());
    }

    [Fact]
    public async Task Identity_backup_load_brings_back_the_stored_identity_and_refuses_a_wrong_PIN()
    {
        await Stick.StartReadyAsync();
        // Before anything is stored, loading fails with an error instead of returning an empty
        // identity.
        Assert.Contains("No identity backup", await Host.Error("identity_backup_load", new { port = Port, pin = Stick.Pin }));
        string json = (await Host.Ok("export_identity")).GetProperty("json").GetString()!;

        // A wrong PIN here is not a host error: the answer succeeds and carries status 2 in its
        // data.
        var refused = await Host.Ok("identity_backup_store", new { port = Port, pin = "wrong-pin-1" });
        Assert.Equal(2, refused.GetProperty("status").GetInt32());
        Assert.True((await Host.Ok("identity_backup_store", new { port = Port, pin = Stick.Pin })).GetProperty("ok").GetBoolean());

        // The identity is deleted, so the exported JSON compared at the end can only have come
        // from the stick's backup.
        await Host.Ok("delete_identity");
        Assert.Contains("Wrong PIN", await Host.Error("identity_backup_load", new { port = Port, pin = "wrong-pin-1" }));
        var loaded = await Host.Ok("identity_backup_load", new { port = Port, pin = Stick.Pin });
        Assert.Equal(JsonValueKind.Null, loaded.GetProperty("backup").ValueKind);
        Assert.Equal(JsonDocument.Parse(json).RootElement.GetProperty("paired_devices").GetArrayLength(),
            loaded.GetProperty("pairings").GetInt32());
        // The re-exported identity must match the original string exactly, pairings included.
        Assert.Equal(json, (await Host.Ok("export_identity")).GetProperty("json").GetString());
    }
}
