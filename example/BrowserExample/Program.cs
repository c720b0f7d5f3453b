// The browser's part of native messaging, and no more: starts the host, writes each request to its
// stdin as a 4-byte little-endian length and the JSON {"requestId","op","args"}, and prints each
// answer it reads back. One argument a request: the op, optionally followed by its args as JSON, or
// a whole request that starts with "{", sent as it is.
// A "$name" string in the args is replaced by the field "name" of an earlier answer's data, as an
// extension carries pending_pairing_id from pair_start to pair_confirm.
//
//   dotnet run --project example/BrowserExample -- ping _heartbeat 'list_ports {}'
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var hostDll = Path.Combine(AppContext.BaseDirectory, "SolraNo.NativeHost.dll");
var psi = new ProcessStartInfo("dotnet")
{
    RedirectStandardInput = true,
    RedirectStandardOutput = true,
    UseShellExecute = false,
};
psi.ArgumentList.Add(hostDll);
psi.ArgumentList.Add("chrome-extension://example/");
using var host = Process.Start(psi)!;
var toHost = host.StandardInput.BaseStream;
var fromHost = host.StandardOutput.BaseStream;
var known = new Dictionary<string, JsonNode?>();

int n = 0;
foreach (var arg in args)
{
    JsonObject request;
    if (arg.StartsWith('{'))
    {
        request = JsonNode.Parse(arg)!.AsObject();
    }
    else
    {
        int space = arg.IndexOf(' ');
        string op = space < 0 ? arg : arg[..space];
        var opArgs = space < 0 ? new JsonObject() : JsonNode.Parse(arg[(space + 1)..])!.AsObject();
        foreach (var (key, value) in opArgs.ToList())
            if (value is JsonValue v && v.TryGetValue(out string? s) && s.StartsWith('$') && known.TryGetValue(s[1..], out var earlier))
                opArgs[key] = earlier?.DeepClone();
        request = new JsonObject { ["requestId"] = $"r{++n}", ["op"] = op, ["args"] = opArgs };
    }
    var body = Encoding.UTF8.GetBytes(request.ToJsonString());
    Console.WriteLine("-> " + request.ToJsonString());
    toHost.Write(BitConverter.GetBytes((uint)body.Length));
    toHost.Write(body);
    toHost.Flush();

    var len = new byte[4];
    fromHost.ReadExactly(len);
    var answer = new byte[BitConverter.ToUInt32(len)];
    fromHost.ReadExactly(answer);
    var text = Encoding.UTF8.GetString(answer);
    Console.WriteLine("<- " + text);

    if (JsonNode.Parse(text)?["data"] is JsonObject data)
        foreach (var (key, value) in data)
            known[key] = value?.DeepClone();
}

toHost.Close();
host.WaitForExit();
