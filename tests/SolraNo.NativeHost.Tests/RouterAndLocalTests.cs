/*
 * Tests the message router and the local identity ops without a stick. It covers ping and
 * heartbeat answers, error answers that carry the requestId, and the real host process speaking
 * length-prefixed native messaging frames over stdin and stdout. It also covers switching between
 * the dev and production identity files, and deleting, exporting and importing the identity.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolraNo.NativeHost.NativeMessaging;
using Xunit;

namespace SolraNo.NativeHost.Tests;

public class RouterAndLocalTests
{
    [Fact]
    public async Task Router_answers_ping_and_heartbeat_and_errors_carry_the_request_id()
    {
        Assert.Equal("SolraNo.NativeHost", (await Host.Ok("ping")).GetProperty("hostName").GetString());
        // _heartbeat answers with an empty result object.
        Assert.Empty((await Host.Ok("_heartbeat")).EnumerateObject());
        Assert.Equal("unknown op: no_such_op", await Host.Error("no_such_op"));

        // A request with no op, passed straight to DispatchAsync, still gets an error answer that
        // keeps its requestId.
        using var noOp = JsonDocument.Parse("""{"requestId":"x9","args":{}}""");
        var answer = JsonSerializer.SerializeToElement(await new MessageRouter().DispatchAsync(noOp.RootElement));
        Assert.Equal("error", answer.GetProperty("status").GetString());
        Assert.Equal("x9", answer.GetProperty("requestId").GetString());
    }

    [Fact]
    public async Task Host_process_serves_native_messaging_frames_on_stdin_and_stdout()
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        // Starts the built host dll from the test output folder as a separate process.
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SolraNo.NativeHost.dll"));
        using var host = Process.Start(psi)!;
        foreach (var request in new[] { """{"requestId":"a","op":"ping"}""", """{"requestId":"b","op":"_heartbeat","args":{}}""" })
        {
            var body = Encoding.UTF8.GetBytes(request);
            // Each message is a 4-byte length in native byte order, as BitConverter writes it,
            // followed by the UTF-8 JSON. Both requests are written before any answer is read.
            host.StandardInput.BaseStream.Write(BitConverter.GetBytes((uint)body.Length));
            host.StandardInput.BaseStream.Write(body);
        }
        host.StandardInput.BaseStream.Flush();

        var ids = new List<string>();
        for (int i = 0; i < 2; i++)
        {
            var len = new byte[4];
            host.StandardOutput.BaseStream.ReadExactly(len);
            var body = new byte[BitConverter.ToUInt32(len)];
            host.StandardOutput.BaseStream.ReadExactly(body);
            using var doc = JsonDocument.Parse(body);
            Assert.Equal("ok", doc.RootElement.GetProperty("status").GetString());
            ids.Add(doc.RootElement.GetProperty("requestId").GetString()!);
        }
        // The host is expected to exit with code 0 within 10 seconds once stdin is closed.
        host.StandardInput.Close();
        Assert.True(host.WaitForExit(10_000));
        Assert.Equal(0, host.ExitCode);
        // Ids are compared after sorting, so the answers may arrive in either order.
        Assert.Equal(["a", "b"], ids.Order());
    }

    [Fact]
    public async Task Set_mode_dev_then_get_mode_answers_dev_and_its_identity_file()
    {
        try
        {
            await Host.Ok("set_mode", new { mode = "dev" });
            var mode = await Host.Ok("get_mode");
            Assert.Equal("dev", mode.GetProperty("mode").GetString());
            Assert.EndsWith("identity.dev.json", mode.GetProperty("identity_path").GetString());
        }
        finally
        {
            // The mode is set back in finally so that later tests use identity.json.
            await Host.Ok("set_mode", new { mode = "production" });
        }
        Assert.EndsWith("identity.json", (await Host.Ok("get_mode")).GetProperty("identity_path").GetString());
    }

    [Fact]
    public async Task Delete_identity_removes_the_file_and_export_then_finds_none()
    {
        await Host.Ok("list_pairings"); // loads, and so creates, the identity
        var deleted = await Host.Ok("delete_identity");
        Assert.True(deleted.GetProperty("deleted").GetBoolean());
        Assert.False(File.Exists(deleted.GetProperty("path").GetString()));
        Assert.Contains("No identity file found", await Host.Error("export_identity"));
    }

    [Fact]
    public async Task Import_identity_takes_an_exported_file_and_refuses_a_key_that_does_not_match()
    {
        await Host.Ok("list_pairings");
        string json = (await Host.Ok("export_identity")).GetProperty("json").GetString()!;

        // Importing over the existing file keeps a backup at the path the op returns.
        var imported = await Host.Ok("import_identity", new { json });
        Assert.True(File.Exists(imported.GetProperty("backup").GetString()));

        using var other = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var q = other.ExportParameters(false).Q;
        var tampered = JsonNode.Parse(json)!;
        // Only the public key is swapped for another P-256 key's. The import must be refused and
        // leave the stored identity unchanged, which the export afterwards checks.
        tampered["lt_public_key_hex"] = Convert.ToHexString([.. q.X!, .. q.Y!]);
        Assert.Contains("does not match the private key",
            await Host.Error("import_identity", new { json = tampered.ToJsonString() }));
        Assert.Equal(json, (await Host.Ok("export_identity")).GetProperty("json").GetString());
    }
}
