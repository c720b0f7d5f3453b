using System.Text.Json;
using System.Text.Json.Nodes;
using SolraNo.NativeHost.Stick;
using Xunit;

namespace SolraNo.NativeHost.Tests;

public class PairingAndPortTests
{
    private const string Port = Stick.Port;

    [Fact]
    public async Task Pairing_shows_the_stick_SAS_saves_the_record_and_opens_a_verified_session()
    {
        await Stick.StartNewAsync();
        // pair_start fails with an error naming Pairing-Mode until the stick has been provisioned
        // with the PIN.
        Assert.Contains("Pairing-Mode", await Host.Error("pair_start", new { port = Port, label = "x" }));
        await Host.Ok("provision", new { port = Port, pin = Stick.Pin });

        var (done, sas) = await Stick.PairAsync("laptop");
        // The SAS must be 8 Crockford Base32 characters; the class leaves out I, L, O and U.
        Assert.Matches("^[0-9A-HJKMNP-TV-Z]{8}$", sas);
        Assert.Contains(Stick.Display, line => line.Contains(sas));
        Assert.True(done.GetProperty("success").GetBoolean());

        string pairingId = done.GetProperty("pairing_id").GetString()!;
        // The new pairing is expected to be the last one listed.
        var listed = (await Host.Ok("list_pairings")).GetProperty("pairings").EnumerateArray().Last();
        Assert.Equal(pairingId, listed.GetProperty("pairing_id").GetString());
        Assert.Equal("laptop", listed.GetProperty("label").GetString());

        string chipSerial = (await Host.Ok("get_device_info", new { port = Port })).GetProperty("chip_serial").GetString()!;
        // export_identity returns the identity file as JSON text. Its paired_devices record for
        // this pairing must carry the chip serial that get_device_info reports.
        var saved = JsonNode.Parse((await Host.Ok("export_identity")).GetProperty("json").GetString()!)!["paired_devices"]!
            .AsArray().Single(d => (string?)d!["pairing_id"] == pairingId)!;
        Assert.Equal(chipSerial, (string?)saved["chip_serial"]);

        // A successful unlock_vault shows that a session opens on the saved record.
        var unlock = await Host.Ok("unlock_vault", new { port = Port, pin = Stick.Pin });
        Assert.Equal("OK", unlock.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Unpair_makes_the_stick_forget_the_pairing_and_drops_the_host_record()
    {
        await Stick.StartReadyAsync();
        var identity = await Host.Ok("export_identity");
        string pairingId = (await Host.Ok("list_pairings")).GetProperty("pairings").EnumerateArray().Last()
            .GetProperty("pairing_id").GetString()!;

        var unpair = await Host.Ok("unpair", new { port = Port, pairing_id = pairingId });
        Assert.Equal("OK", unpair.GetProperty("stick_status").GetString());
        Assert.True(unpair.GetProperty("stick_forgot").GetBoolean());
        Assert.True(unpair.GetProperty("host_removed").GetBoolean());
        Assert.DoesNotContain((await Host.Ok("list_pairings")).GetProperty("pairings").EnumerateArray(),
            p => p.GetProperty("pairing_id").GetString() == pairingId);

        // With the host's record put back, the stick no longer accepts the pairing.
        File.WriteAllText(identity.GetProperty("path").GetString()!, identity.GetProperty("json").GetString());
        // Closing the pooled session forces the next op to run SESSION_INIT again with the
        // restored record, which the stick now rejects.
        await StickSessionPool.CloseAsync();
        Assert.Contains("SESSION_INIT rejected", await Host.Error("unlock_vault", new { port = Port, pin = Stick.Pin }));
    }

    [Fact]
    public async Task Remove_pairing_drops_only_the_named_local_record()
    {
        await Stick.StartReadyAsync();
        var before = (await Host.Ok("list_pairings")).GetProperty("pairings").GetArrayLength();
        string pairingId = (await Host.Ok("list_pairings")).GetProperty("pairings").EnumerateArray().Last()
            .GetProperty("pairing_id").GetString()!;

        // An id that is not in the list gives removed false rather than an error. The real id,
        // given in lower case, is still found.
        var missing = await Host.Ok("remove_pairing", new { pairing_id = "00000000000000000000000000000000" });
        Assert.False(missing.GetProperty("removed").GetBoolean());
        var removed = await Host.Ok("remove_pairing", new { pairing_id = pairingId.ToLowerInvariant() });
        Assert.True(removed.GetProperty("removed").GetBoolean());
        Assert.Equal(before - 1, removed.GetProperty("remaining").GetInt32());
    }

    [Fact]
    public async Task List_ports_finds_the_stand_in_and_stick_ops_follow_it_until_it_stops()
    {
        await Stick.StartNewAsync();
        var ports = await Host.Ok("list_ports");
        Assert.Equal(Port, ports.GetProperty("detected_port").GetString());
        Assert.Contains(ports.GetProperty("ports").EnumerateArray(),
            p => p.GetProperty("name").GetString() == Port && p.GetProperty("is_solrano").GetBoolean());

        // COM9 is not the stick: the op is served on COM7.
        Assert.Equal("1.4.2", (await Host.Ok("get_device_info", new { port = "COM9" })).GetProperty("firmware").GetString());

        Stick.Stop();
        Assert.Equal("GALDETRO-Vault stick not found — is it connected?",
            await Host.Error("get_device_info", new { port = Port }));
    }

    [Fact]
    public async Task Port_detection_matches_devices_by_PortName_and_prefers_the_protocol_interface()
    {
        await Stick.StartNewAsync();
        // Detection reads the registry from files under TestDir.Root/HKLM. SERIALCOMM entries name
        // the ports, and a USB device key ties a FriendlyName to a port through Device
        // Parameters/PortName.
        string hklm = Path.Combine(TestDir.Root, "HKLM");
        string serialComm = Path.Combine(hklm, "HARDWARE/DEVICEMAP/SERIALCOMM");
        string device = Path.Combine(hklm, "SYSTEM/CurrentControlSet/Enum/USB/VID_1234&PID_0001/TEST1");
        try
        {
            File.WriteAllText(Path.Combine(serialComm, "test_COM3"), "COM3");
            File.WriteAllText(Path.Combine(serialComm, "test_COM4"), "COM4");
            Directory.CreateDirectory(Path.Combine(device, "Device Parameters"));
            File.WriteAllText(Path.Combine(device, "FriendlyName"), "GALDETRO-Vault Debug (COM4)");
            File.WriteAllText(Path.Combine(device, "Device Parameters/PortName"), "COM4");

            var recs = SolraNoPortDetector.EnumeratePorts();
            Assert.Contains(new SolraNoPortDetector.PortRec("COM3", "", false, false, -1), recs);
            Assert.Contains(new SolraNoPortDetector.PortRec("COM4", "GALDETRO-Vault Debug (COM4)", true, false, -1), recs);
            Assert.Contains(new SolraNoPortDetector.PortRec(Port, $"GALDETRO-Vault Protocol ({Port})", true, true, 2), recs);
            Assert.Equal(Port, SolraNoPortDetector.DetectProtocolPort(recs));
            Assert.Equal("COM4", SolraNoPortDetector.DetectProtocolPort(recs.Where(r => r.Name != Port).ToList()));
        }
        finally
        {
            File.Delete(Path.Combine(serialComm, "test_COM3"));
            File.Delete(Path.Combine(serialComm, "test_COM4"));
            // Deleting the VID_1234&PID_0001 folder removes the TEST1 device key; the SERIALCOMM
            // folder itself is left in place.
            Directory.Delete(Path.GetDirectoryName(device)!, recursive: true);
        }
    }
}
