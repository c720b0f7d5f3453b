using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace SolraNo.NativeHost.Tests;

public class ProgramModeTests
{
    private const string Port = Stick.Port;

    private static async Task<string> RunMain(params string[] args)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        int code;
        // Console.Out is process-wide, so it is put back in finally to keep a throwing Main from
        // leaving later tests writing into this writer.
        try { code = await Program.Main(args); }
        finally { Console.SetOut(console); }
        Assert.True(code == 0, $"exit code {code}: {output}");
        return output.ToString();
    }

    [Fact]
    public async Task Device_info_and_get_license_modes_print_the_stick_values()
    {
        await Stick.StartNewAsync();
        string chipSerial = (await Host.Ok("get_device_info", new { port = Port })).GetProperty("chip_serial").GetString()!;

        var info = JsonDocument.Parse(await RunMain("--device-info", Port)).RootElement;
        Assert.Equal(chipSerial, info.GetProperty("chip_serial").GetString());
        Assert.False(info.GetProperty("provisioned").GetBoolean());

        var licence = JsonDocument.Parse(await RunMain("--get-license", Port)).RootElement;
        Assert.Equal("free", licence.GetProperty("tier").GetString());
    }

    [Fact]
    public async Task Stress_test_mode_unlocks_on_every_iteration()
    {
        await Stick.StartReadyAsync();
        Assert.Contains("=== DONE: 25 OK / 0 failed / 0 exceptions / 0 CRC errors (of 25) ===",
            await RunMain("--stress-test", Port, Stick.Pin, "25"));
    }

    [Fact]
    public async Task Stress_test_mode_counts_frames_whose_CRC_is_broken()
    {
        await Stick.StartReadyAsync("--break-crc", "10");
        string output = await RunMain("--stress-test", Port, Stick.Pin, "12");
        Assert.Contains("EXCEPTION on unlock: Frame CRC mismatch", output);
        var done = Regex.Match(output, @"DONE: (\d+) OK / 0 failed / (\d+) exceptions / (\d+) CRC errors \(of 12\)");
        Assert.True(done.Success, output);
        Assert.Equal(12, int.Parse(done.Groups[1].Value) + int.Parse(done.Groups[2].Value));
        Assert.Equal(done.Groups[2].Value, done.Groups[3].Value);
        Assert.NotEqual("0", done.Groups[3].Value);
    }

    [Fact]
    public async Task Sd_backup_test_mode_runs_its_round_trip()
    {
        await Stick.StartReadyAsync();
        // This single stored entry is the one the mode must back up and restore, hence
        // entries_restored 1.
        await Host.Ok("store_password", new { port = Port, domain = "kept.example", password = "pw" });
        string output = await RunMain("--sd-backup-test", Port, Stick.Pin, "backup-pw");
        Assert.Contains("found in listing", output);
        Assert.Contains("PASS: wrong password correctly rejected", output);
        Assert.Contains("\"entries_restored\":1", output);
        Assert.DoesNotContain("FAIL", output);
    }

    [Fact]
    public async Task Apply_license_mode_prints_the_stick_refusal()
    {
        await Stick.StartNewAsync();
        Assert.Contains("\"message\":\"LIC_INVALID\"", await RunMain("--apply-license", Port, TotpAndLicenseTests.WellShapedLicence()));
    }

    [Fact]
    public async Task Totp_test_mode_runs_nine_steps_and_step_eight_is_refused()
    {
        await Stick.StartReadyAsync();
        string output = await RunMain("--totp-test", Port, Stick.Pin);
        Assert.Contains("=== DONE ===", output);
        // The text between the [8] and [9] markers is step 8, which must answer DOMAIN_MISMATCH.
        var step8 = output[output.IndexOf("[8]")..output.IndexOf("[9]")];
        Assert.Contains("\"status\":\"DOMAIN_MISMATCH\"", step8);
        // Exactly two six-digit codes appear on the display, one for the bound label and one for
        // the unbound label. The mode must leave totp_list empty.
        Assert.Equal(2, Stick.Display.Count(l => Regex.IsMatch(l, @"TOTP totptest-(un)?bound \d{6}")));
        Assert.Empty((await Host.Ok("totp_list", new { port = Port })).GetProperty("entries").EnumerateArray());
    }

    [Fact]
    public async Task Totp_display_timer_test_shows_a_code_and_totp_del_removes_the_entry()
    {
        await Stick.StartReadyAsync();
        await RunMain("--totp-display-timer-test", Port, Stick.Pin);
        Assert.Contains(Stick.Display, l => Regex.IsMatch(l, @"TOTP totptest-timerfix \d{6}"));

        Assert.Contains("\"status\":\"OK\"", await RunMain("--totp-del", Port, Stick.Pin, "totptest-timerfix"));
        // A second delete of the same label finds nothing.
        Assert.Contains("\"status\":\"NOT_FOUND\"", await RunMain("--totp-del", Port, Stick.Pin, "totptest-timerfix"));
    }
}
