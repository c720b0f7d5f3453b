/*
 * Tests the stick's TOTP entry operations and its licence handling, all sent through Host.
 * Stick-level outcomes such as OK, NOT_FOUND, DOMAIN_MISMATCH and LIC_INVALID arrive inside
 * successful answers and are read through the Status helper or the data fields. Licence codes the
 * host cannot parse are turned down earlier, as host errors. The TOTP test needs an unlocked
 * stick, while the licence test runs on a new, unprovisioned stick.
 */
using System.Text.Json;
using Xunit;

namespace SolraNo.NativeHost.Tests;

public class TotpAndLicenseTests
{
    private const string Port = Stick.Port;
    /// <summary>
    /// Builds a code in the three-part dotted form with parts of 19 and 384 zero bytes, so it
    /// clears the host's format and length checks and only the stick can refuse it.
    /// </summary>
    internal static string WellShapedLicence()
        => "SSRVLIC1." + Convert.ToBase64String(new byte[19]) + "." + Convert.ToBase64String(new byte[384]);

    /// <summary>
    /// Returns the "status" string of a successful answer; if the host itself reports an error,
    /// Host.Ok fails the test first.
    /// </summary>
    private static async Task<string> Status(string op, object args)
        => (await Host.Ok(op, args)).GetProperty("status").GetString()!;

    [Fact]
    public async Task Totp_add_show_list_and_del_through_the_router()
    {
        await Stick.StartReadyAsync();
        Assert.Equal("OK", await Status("totp_add", new { port = Port, label = "mail", secret = "JBFHX9CSUMMI2IFV" }));
        Assert.Equal("OK", await Status("totp_add", new { port = Port, label = "bank", secret = "GEZDGNBVGY3TQOJQ", domain = "bank.example" }));

        var list = await Host.Ok("totp_list", new { port = Port });
        // Entries are listed in the order they were added, and the entry stored without a domain
        // shows an empty domain after the bar.
        Assert.Equal(["mail|", "bank|bank.example"], list.GetProperty("entries").EnumerateArray()
            .Select(e => $"{e.GetProperty("label")}|{e.GetProperty("domain")}"));

        var show = await Host.Ok("totp_show", new { port = Port, label = "mail" });
        Assert.Equal("OK", show.GetProperty("status").GetString());
        // The seconds left in the current code window must fall between 1 and 30.
        Assert.InRange(show.GetProperty("remain").GetInt32(), 1, 30);
        // The code is not returned in the answer; it appears only on the stick's display, which is
        // read from the lines the stick process printed.
        Assert.Contains(Stick.Display, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"TOTP mail \d{6}"));
        // An entry tied to a domain is refused for any other domain and shown only for its own.
        Assert.Equal("DOMAIN_MISMATCH", await Status("totp_show", new { port = Port, label = "bank", domain = "evil.example" }));
        Assert.Equal("OK", await Status("totp_show", new { port = Port, label = "bank", domain = "bank.example" }));

        Assert.Equal("OK", await Status("totp_del", new { port = Port, label = "mail" }));
        // Deleting the same label again reports NOT_FOUND instead of raising an error.
        Assert.Equal("NOT_FOUND", await Status("totp_del", new { port = Port, label = "mail" }));
        Assert.Single((await Host.Ok("totp_list", new { port = Port })).GetProperty("entries").EnumerateArray());
    }

    [Fact]
    public async Task The_free_stick_reports_its_tier_and_refuses_a_licence_code()
    {
        await Stick.StartNewAsync();
        var licence = await Host.Ok("get_license", new { port = Port });
        Assert.Equal("free", licence.GetProperty("tier").GetString());
        Assert.False(licence.GetProperty("licensed").GetBoolean());
        // The free tier's limit of 20 entries is the same limit the vault CSV test runs into.
        Assert.Equal(20, licence.GetProperty("max_entries").GetInt32());

        var applied = await Host.Ok("apply_license", new { port = Port, code = WellShapedLicence() });
        Assert.Equal("LIC_INVALID", applied.GetProperty("message").GetString());
        Assert.False(applied.GetProperty("ok").GetBoolean());

        // With only one part after the dot the code fails format parsing; with a last part of
        // "AAAA", which decodes to 3 bytes instead of 384, it fails the length check.
        Assert.Equal("bad_code_format", await Host.Error("apply_license", new { port = Port, code = "SSRVLIC1.not-a-code" }));
        Assert.Equal("bad_code_length", await Host.Error("apply_license", new { port = Port, code = "SSRVLIC1." + Convert.ToBase64String(new byte[19]) + ".AAAA" }));
    }
}
