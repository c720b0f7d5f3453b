/*
 * Tests the stick's PIN lifecycle and vault entries through Host: provisioning, unlock attempt
 * counting, refusal while locked, factory reset with set_pin, change_pin, storing, reading,
 * listing and deleting entries, end-to-end sealed PINs and passwords, and the free-tier limit on
 * CSV import. Most tests start from Stick.StartReadyAsync. The provisioning test and the
 * locked-vault test start from StartNewAsync, so they can run the steps before unlock themselves.
 * Stick refusals such as DENIED, NOT_FOUND, PIN_WEAK and TIER_LIMIT come back as successful
 * answers, so they are checked in the data. Input the host rejects, and some locked-state
 * operations, come back as host errors.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace SolraNo.NativeHost.Tests;

public class VaultTests
{
    private const string Port = Stick.Port;

    /// <summary>
    /// Returns the answer data without looking at its status, because a denied unlock is still a
    /// successful host answer; callers check "status", "ok" or "attempts_remaining".
    /// </summary>
    private static Task<JsonElement> Unlock(string pin) => Host.Ok("unlock_vault", new { port = Port, pin });

    private static async Task<int> EntryCount()
        => (await Host.Ok("list_entries", new { port = Port })).GetProperty("total").GetInt32();

    [Fact]
    public async Task Provision_refuses_a_weak_PIN_and_a_second_provisioning()
    {
        await Stick.StartNewAsync();
        // A weak PIN is refused before the stick is provisioned, so the later provision with
        // Stick.Pin is the first to succeed.
        Assert.Contains("pin_weak", await Host.Error("provision", new { port = Port, pin = "abcd" }));
        Assert.True((await Host.Ok("provision", new { port = Port, pin = Stick.Pin })).GetProperty("success").GetBoolean());
        Assert.Contains("already_provisioned", await Host.Error("provision", new { port = Port, pin = Stick.Pin }));
    }

    [Fact]
    public async Task Unlock_counts_down_wrong_PINs_and_the_right_one_restores_ten()
    {
        await Stick.StartReadyAsync();
        var wrong = await Unlock("wrong-pin-1");
        Assert.Equal("DENIED", wrong.GetProperty("status").GetString());
        // A fresh stick starts with 10 attempts and each wrong PIN takes one away: 10 to 9 here,
        // then 8 on the next try.
        Assert.Equal(9, wrong.GetProperty("attempts_remaining").GetInt32());
        Assert.Equal(8, (await Unlock("wrong-pin-2")).GetProperty("attempts_remaining").GetInt32());

        var right = await Unlock(Stick.Pin);
        Assert.True(right.GetProperty("ok").GetBoolean());
        // A correct PIN resets the counter to 10, not merely to the value before the last failure.
        Assert.Equal(10, right.GetProperty("attempts_remaining").GetInt32());
    }

    [Fact]
    public async Task Vault_ops_are_refused_until_the_vault_is_unlocked()
    {
        // Provision and pair are done by hand, without unlock_vault, so the vault stays locked.
        await Stick.StartNewAsync();
        await Host.Ok("provision", new { port = Port, pin = Stick.Pin });
        await Stick.PairAsync();
        var store = await Host.Ok("store_password", new { port = Port, domain = "example.com", password = "pw" });
        // The two operations report the locked vault differently: store_password succeeds with
        // status DENIED, while list_entries is a host error.
        Assert.Equal("DENIED", store.GetProperty("status").GetString());
        Assert.Contains("Vault locked", await Host.Error("list_entries", new { port = Port }));
    }

    [Fact]
    public async Task Factory_reset_leaves_no_PIN_and_set_pin_sets_a_new_one()
    {
        await Stick.StartReadyAsync();
        Assert.True((await Host.Ok("factory_reset", new { port = Port })).GetProperty("ok").GetBoolean());
        var info = await Host.Ok("get_device_info", new { port = Port });
        // After a factory reset the stick still counts as provisioned but has no PIN, which is the
        // state set_pin requires.
        Assert.True(info.GetProperty("provisioned").GetBoolean());
        Assert.False(info.GetProperty("pin_set").GetBoolean());

        // "12345678" is refused as weak even though it has eight characters.
        Assert.Contains("pin_weak", await Host.Error("set_pin", new { port = Port, pin = "12345678" }));
        Assert.True((await Host.Ok("set_pin", new { port = Port, pin = "new-pin-9" })).GetProperty("success").GetBoolean());
        Assert.Contains("already_set", await Host.Error("set_pin", new { port = Port, pin = "new-pin-9" }));
        Assert.True((await Host.Ok("get_device_info", new { port = Port })).GetProperty("pin_set").GetBoolean());

        // Unlocking with the new PIN comes after a fresh pairing, the same provision, pair, unlock
        // order that StartReadyAsync follows.
        await Stick.PairAsync();
        Assert.Equal("OK", (await Unlock("new-pin-9")).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Change_pin_refuses_a_wrong_old_PIN_and_a_weak_new_one_then_changes_it()
    {
        await Stick.StartReadyAsync();
        var wrong = await Host.Ok("change_pin", new { port = Port, old_pin = "not-it-1", new_pin = "next-pin-2" });
        // A wrong old PIN is reported in "message" of a successful answer, not as a host error; a
        // weak new PIN is reported the same way as PIN_WEAK.
        Assert.Equal("DENIED", wrong.GetProperty("message").GetString());
        var weak = await Host.Ok("change_pin", new { port = Port, old_pin = Stick.Pin, new_pin = "aaaaaaaa" });
        Assert.Equal("PIN_WEAK", weak.GetProperty("message").GetString());
        Assert.True((await Host.Ok("change_pin", new { port = Port, old_pin = Stick.Pin, new_pin = "next-pin-2" }))
            .GetProperty("ok").GetBoolean());
        // The old PIN stops working, which shows change_pin replaced it rather than adding a
        // second PIN.
        Assert.Equal("DENIED", (await Unlock(Stick.Pin)).GetProperty("status").GetString());
        Assert.Equal("OK", (await Unlock("next-pin-2")).GetProperty("status").GetString());
    }

    [Fact]
    public async Task A_stored_password_comes_back_and_is_gone_after_delete_entry()
    {
        await Stick.StartReadyAsync();
        await Host.Ok("store_password", new { port = Port, domain = "example.com", username = "alice", password = "first" });
        // Storing the same domain and username again replaces the password, so alice's lookup
        // returns the second value.
        await Host.Ok("store_password", new { port = Port, domain = "example.com", username = "alice", password = "s3cret!" });
        await Host.Ok("store_password", new { port = Port, domain = "example.com", username = "bob", password = "b0b" });

        var got = await Host.Ok("get_password", new { port = Port, domain = "example.com", username = "alice" });
        Assert.Equal("s3cret!", got.GetProperty("password").GetString());
        // With no username, the lookup returns the first entry stored for the domain, which is
        // alice.
        var first = await Host.Ok("get_password", new { port = Port, domain = "example.com" });
        Assert.Equal("alice", first.GetProperty("username").GetString());

        Assert.True((await Host.Ok("delete_entry", new { port = Port, domain = "example.com", username = "alice" }))
            .GetProperty("ok").GetBoolean());
        var gone = await Host.Ok("get_password", new { port = Port, domain = "example.com", username = "alice" });
        Assert.Equal("NOT_FOUND", gone.GetProperty("status").GetString());
        // Deleting the already-removed entry reports NOT_FOUND instead of failing.
        Assert.Equal("NOT_FOUND", (await Host.Ok("delete_entry", new { port = Port, domain = "example.com", username = "alice" }))
            .GetProperty("status").GetString());
        // A domain containing "/" is rejected by the host before it reaches the stick.
        Assert.Contains("invalid characters", await Host.Error("get_password", new { port = Port, domain = "a/b" }));
    }

    [Fact]
    public async Task List_entries_reads_every_page_and_delete_all_entries_empties_the_vault()
    {
        await Stick.StartReadyAsync();
        // Eleven entries are stored so that list_entries has to gather more than one page, as the
        // test name states.
        for (int i = 0; i < 11; i++)
            await Host.Ok("store_password", new { port = Port, domain = $"site{i}.example", username = $"user{i}", password = "pw" });

        var list = await Host.Ok("list_entries", new { port = Port });
        Assert.Equal(11, list.GetProperty("total").GetInt32());
        Assert.Equal(Enumerable.Range(0, 11).Select(i => $"site{i}.example"),
            list.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("url").GetString()));
        // Checking the name of the eleventh entry shows that the last page was read and that
        // "name" holds the username.
        Assert.Equal("user10", list.GetProperty("entries")[10].GetProperty("name").GetString());

        Assert.True((await Host.Ok("delete_all_entries", new { port = Port })).GetProperty("ok").GetBoolean());
        Assert.Equal(0, await EntryCount());
    }

    [Fact]
    public async Task The_key_from_ext_handshake_seals_PINs_and_passwords_for_the_stick()
    {
        await Stick.StartReadyAsync();
        using var ext = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var q = ext.ExportParameters(false).Q;
        // The public key is sent as the raw 32-byte X followed by the 32-byte Y, 64 bytes in
        // base64, and the stick's reply uses the same layout, which is split at 32.
        var hs = await Host.Ok("ext_handshake", new { port = Port, ext_pub = Convert.ToBase64String([.. q.X!, .. q.Y!]) });
        Assert.True(hs.GetProperty("ok").GetBoolean());
        var stickPub = Convert.FromBase64String(hs.GetProperty("stick_pub").GetString()!);
        using var stick = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = stickPub[..32], Y = stickPub[32..] },
        });
        // HKDF-SHA256 over the raw ECDH secret, with an empty salt and this info label, gives a
        // 32-byte AES-256 key. The label has to match on both sides, or sealed values fail to
        // open.
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, ext.DeriveRawSecretAgreement(stick.PublicKey), 32,
            [], Encoding.ASCII.GetBytes("SSRV-VAULT-E2E-v1"));
        // Builds a blob of a random 12-byte nonce, then the ciphertext, then a 16-byte tag. For
        // example, "abc123!" is 7 bytes and gives a 35-byte blob, or 48 base64 characters.
        string Seal(string text)
        {
            var plain = Encoding.UTF8.GetBytes(text);
            var blob = new byte[12 + plain.Length + 16];
            RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
            using var aes = new AesGcm(key, 16);
            aes.Encrypt(blob.AsSpan(0, 12), plain, blob.AsSpan(12, plain.Length), blob.AsSpan(12 + plain.Length));
            return Convert.ToBase64String(blob);
        }

        // With e2e set, the sealed pin_e2e field is sent in place of the plain pin.
        var unlock = await Host.Ok("unlock_vault", new { port = Port, e2e = true, pin_e2e = Seal(Stick.Pin) });
        Assert.Equal("OK", unlock.GetProperty("status").GetString());
        var change = await Host.Ok("change_pin",
            new { port = Port, e2e = true, old_pin_e2e = Seal(Stick.Pin), new_pin_e2e = Seal("e2e-pin-7") });
        Assert.Equal("OK", change.GetProperty("message").GetString());
        // A plain unlock with the PIN that was set through sealed fields proves the stick opened
        // them and stored the new PIN.
        Assert.Equal("OK", (await Unlock("e2e-pin-7")).GetProperty("status").GetString());

        await Host.Ok("store_password", new { port = Port, domain = "e2e.example", password = Seal("sealed-pw"), e2e = true });
        var got = await Host.Ok("get_password", new { port = Port, domain = "e2e.example" });
        // The password was stored sealed but get_password returns it in plain text, so it was
        // opened with the handshake key.
        Assert.Equal("sealed-pw", got.GetProperty("password").GetString());
    }

    [Fact]
    public async Task Csv_store_writes_the_entries_and_reports_TIER_LIMIT_past_the_free_tier()
    {
        await Stick.StartReadyAsync();
        // Twenty-two entries are two more than the free tier's 20.
        var entries = Enumerable.Range(0, 22)
            .Select(i => new { domain = $"csv{i}.example", username = "u", password = $"pw{i}" }).ToArray();

        var stored = await Host.Ok("import_csv_store", new { port = Port, entries });
        // Entries are written in input order until the limit; the last two are not written and are
        // counted as tier_limited.
        Assert.Equal(20, stored.GetProperty("imported").GetInt32());
        Assert.Equal(2, stored.GetProperty("tier_limited").GetInt32());
        // The per-entry results keep input order, so the 21st and 22nd results are the refused
        // ones.
        Assert.Equal(["TIER_LIMIT", "TIER_LIMIT"],
            stored.GetProperty("results").EnumerateArray().Skip(20).Select(r => r.GetProperty("result").GetString()));
        Assert.Equal(20, await EntryCount());
        // With the vault full, a single store_password also reports TIER_LIMIT as a status in a
        // successful answer.
        Assert.Equal("TIER_LIMIT", (await Host.Ok("store_password", new { port = Port, domain = "one.more", password = "pw" }))
            .GetProperty("status").GetString());
    }
}
