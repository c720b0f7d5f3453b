/*
 * Dispatches on the first command-line argument. A known test switch runs one hardware scenario
 * against a COM port through the same request handlers the browser path uses, prints the results
 * to the console and returns an exit code. Any other start runs the native-messaging loop, where
 * NativeMessagingProtocol reads frames and hands them to MessageRouter until the stream ends or
 * Ctrl+C cancels the shared token. Test modes build handler input with BuildArgs, so handlers see
 * the same JsonElement shape as a browser request. Most of them unlock before any vault call and
 * close the pooled stick session in a finally block, so the next run starts fresh.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using SolraNo.NativeHost.NativeMessaging;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Handlers;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost;

/// <summary>
/// Native-messaging host for the GALDETRO-Vault USB stick.
/// Launched by the browser over stdin/stdout (native messaging protocol).
/// </summary>
public static class Program
{
    /// <summary>
    /// Entry point. A development switch as the first argument runs a single hardware test
    /// against the given port and exits; otherwise the host serves the browser over native
    /// messaging until the connection ends or Ctrl+C is pressed.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        Logger.Initialize();

        if (args.Length > 0 && args[0] == "--stress-test")
        {
            Logger.Log("=== GALDETRO-Vault Native Host starting (--stress-test mode) ===");
            // Take(2) logs only the switch and the port, which keeps the PIN and the iteration
            // count out of the log file.
            Logger.Log("Args: [" + string.Join(", ", args.Take(2)) + "]");
            return await RunStressTestAsync(args);
        }

        if (args.Length > 0 && args[0] == "--device-info")
        {
            Logger.Log("=== GALDETRO-Vault Native Host starting (--device-info mode) ===");
            // This mode takes only a port, so logging every argument records nothing secret.
            Logger.Log("Args: [" + string.Join(", ", args) + "]");
            return await RunDeviceInfoAsync(args);
        }

        if (args.Length > 0 && args[0] == "--sd-backup-test")
        {
            Logger.Log("=== GALDETRO-Vault Native Host starting (--sd-backup-test mode) ===");
            // Take(2) keeps the PIN and the backup password out of the log file.
            Logger.Log("Args: [" + string.Join(", ", args.Take(2)) + "]");
            return await RunSdBackupTestAsync(args);
        }

        if (args.Length > 0 && args[0] == "--get-license")
        {
            Logger.Log("=== GALDETRO-Vault Native Host starting (--get-license mode) ===");
            // No arguments are logged in the license modes.
            return await RunGetLicenseAsync(args);
        }

        if (args.Length > 0 && args[0] == "--apply-license")
        {
            Logger.Log("=== GALDETRO-Vault Native Host starting (--apply-license mode) ===");
            // Arguments stay out of the log, so the license code in the third argument is never
            // written to the file.
            return await RunApplyLicenseAsync(args);
        }

        if (args.Length > 0 && args[0] == "--totp-test")
        {
            Logger.Log("=== GALDETRO-Vault Native Host starting (--totp-test mode) ===");
            return await RunTotpTestAsync(args);
        }

        if (args.Length > 0 && args[0] == "--totp-display-timer-test")
        {
            Logger.Log("=== GALDETRO-Vault Native Host starting (--totp-display-timer-test mode) ===");
            return await RunTotpDisplayTimerTestAsync(args);
        }

        if (args.Length > 0 && args[0] == "--totp-del")
        {
            Logger.Log("=== GALDETRO-Vault Native Host starting (--totp-del mode) ===");
            return await RunTotpDelAsync(args);
        }

        Logger.Log("=== GALDETRO-Vault Native Host starting ===");
        Logger.Log("Args: [" + string.Join(", ", args) + "]");
        Logger.Log($"PID: {Environment.ProcessId}");

        // argv[0]: Chrome passes the calling extension origin ("chrome-extension://<id>/");
        // Edge/Firefox pass the extension id directly. Informational only — the protocol
        // itself carries no origin.
        if (args.Length > 0)
            Logger.Log("Caller origin/id: " + args[0]);

        using var cts = new CancellationTokenSource();
        // Setting e.Cancel stops the runtime from killing the process at once. Cancelling the
        // token instead lets RunAsync unwind, so the shutdown can be logged.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            Logger.Log("CancelKeyPress — shutting down");
            cts.Cancel();
        };

        try
        {
            var protocol = new NativeMessagingProtocol();
            var router = new MessageRouter();
            await protocol.RunAsync(router, cts.Token);
            Logger.Log("=== Native Host exiting cleanly ===");
            return 0;
        }
        catch (OperationCanceledException)
        {
            // Cancellation through the token counts as a normal shutdown, so it also exits with 0.
            Logger.Log("=== Native Host cancelled ===");
            return 0;
        }
        catch (Exception ex)
        {
            // Any other exception ends the host with exit code 1, after the full exception text is
            // written to the log.
            Logger.Error($"FATAL: {ex}");
            return 1;
        }
    }

    /// <summary>
    /// Round-trips an anonymous object through JSON so a handler receives the same JsonElement
    /// shape a browser request would give. For example, new { port, pin } with COM3 and 1234
    /// becomes {"port":"COM3","pin":"1234"}, keyed by the C# member names.
    /// </summary>
    private static JsonElement BuildArgs(object obj)
    {
        string json = JsonSerializer.Serialize(obj);
        using JsonDocument doc = JsonDocument.Parse(json);
        // Clone detaches the element from the document, which is disposed when the method returns.
        // Without the clone, reading the returned element would throw.
        return doc.RootElement.Clone();
    }

    // --stress-test <port> <pin> <iterations>
    // Unlocks the vault repeatedly and reports how many attempts succeeded, failed or threw.
    private static async Task<int> RunStressTestAsync(string[] args)
    {
        if (args.Length < 4)
        {
            Console.WriteLine("Usage: --stress-test <port> <pin> <iterations>");
            return 1;
        }

        string port = args[1];
        string pin = args[2];
        // A non-numeric count throws before the first attempt and outside any try. Zero or a
        // negative count runs no attempts and prints an all-zero summary.
        int iterations = int.Parse(args[3]);

        // One handler instance serves every iteration; the stick session is closed separately
        // after each one.
        var unlockHandler = new UnlockHandler();

        // hang counts every exception from an attempt, including a missing result field. crcErrors
        // is a subset of hang, counted when the exception message contains "CRC".
        int ok = 0, fail = 0, hang = 0, crcErrors = 0;

        Console.WriteLine($"Stress test: port={port} iterations={iterations}");

        for (int i = 1; i <= iterations; i++)
        {
            try
            {
                object? result = await unlockHandler.HandleAsync(BuildArgs(new { port, pin }));
                // The handler returns a plain object, so it is serialized and reparsed to read
                // fields. GetProperty throws if status or attempts_remaining is absent, and that
                // attempt lands in the exception branch.
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(result));
                var root = doc.RootElement;
                string status = root.GetProperty("status").GetString() ?? "?";
                int remaining = root.GetProperty("attempts_remaining").GetInt32();

                if (status == "OK")
                {
                    ok++;
                    // A successful unlock is expected to leave the attempt counter at 10.
                    if (remaining != 10)
                        Console.WriteLine($"[{i}] WARNING: unlock OK but attempts_remaining={remaining} (expected 10)");
                    // Progress prints only on every tenth iteration that succeeded. With 25
                    // iterations, lines appear at 10 and 20, and only if those two attempts were
                    // OK.
                    if (i % 10 == 0)
                        Console.WriteLine($"[{i}] OK (attempts_remaining={remaining})");
                }
                else
                {
                    fail++;
                    Console.WriteLine($"[{i}] unlock NOT OK: status={status} remaining={remaining}");
                }
            }
            catch (Exception ex)
            {
                hang++;
                if (ex.Message.Contains("CRC"))
                    crcErrors++;
                Console.WriteLine($"[{i}] EXCEPTION on unlock: {ex.Message}");
            }

            // A failed close is reported but changes no counter and does not stop the loop.
            try
            {
                // Close the session after every attempt so each iteration starts from a fresh connection.
                await StickSessionPool.CloseAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[{i}] EXCEPTION on CloseAsync: {ex.Message}");
            }
        }

        Console.WriteLine($"=== DONE: {ok} OK / {fail} failed / {hang} exceptions / {crcErrors} CRC errors (of {iterations}) ===");
        // Exits 0 whatever the counts are; the summary line is the result.
        return 0;
    }

    // --sd-backup-test <port> <pin> <backup-password>
    // Exercises the SD-backup path against real hardware: unlock the vault first, then
    // sd-backup-create -> sd-backup-list -> restore-with-wrong-password (must be rejected) ->
    // restore-with-correct-password. Don't loop it blindly against real data.
    private static async Task<int> RunSdBackupTestAsync(string[] args)
    {
        if (args.Length < 4)
        {
            Console.WriteLine("Usage: --sd-backup-test <port> <pin> <backup-password>");
            return 1;
        }

        string port = args[1];
        string pin = args[2];
        string backupPw = args[3];

        try
        {
            Console.WriteLine("[1] Unlocking vault...");
            // The unlock result is printed but not checked, so a refused unlock that returns
            // normally lets the later steps run.
            var unlockResult = await new UnlockHandler().HandleAsync(BuildArgs(new { port, pin }));
            Console.WriteLine("    " + JsonSerializer.Serialize(unlockResult));

            Console.WriteLine("[2] Creating SD backup (exercises ssrv_hw_random for salt+nonce)...");
            string createJson = JsonSerializer.Serialize(
                await new SdBackupCreateHandler().HandleAsync(BuildArgs(new { port, password = backupPw })));
            Console.WriteLine("    " + createJson);

            using var createDoc = JsonDocument.Parse(createJson);
            // The name of the new backup file drives both the listing check and the restores. A
            // missing filename property throws into the outer catch, which ends the run before
            // listing.
            string filename = createDoc.RootElement.GetProperty("filename").GetString()!;

            Console.WriteLine("[3] Listing SD backups (confirming the new file is there)...");
            string listJson = JsonSerializer.Serialize(
                await new SdBackupListHandler().HandleAsync(BuildArgs(new { port })));
            Console.WriteLine("    " + listJson);
            // This is a plain substring test on the serialized listing text, so a name contained
            // in a longer entry's name also passes.
            string check = listJson.Contains(filename) ? $"    PASS: '{filename}' found in listing"
                                                        : $"    FAIL: '{filename}' NOT found in listing!";
            Console.WriteLine(check);

            Console.WriteLine("[4] Restoring with WRONG password (negative test - must be rejected)...");
            // Any exception from this restore is counted as a correct rejection, whatever its
            // cause. Only a normal return prints FAIL.
            try
            {
                await new SdBackupRestoreHandler().HandleAsync(
                    BuildArgs(new { port, password = "definitely-wrong-password", filename }));
                Console.WriteLine("    FAIL: wrong password was NOT rejected!");
            }
            catch (Exception rejectEx)
            {
                Console.WriteLine($"    PASS: wrong password correctly rejected ({rejectEx.Message})");
            }

            Console.WriteLine("[5] Restoring with CORRECT password...");
            string restoreJson = JsonSerializer.Serialize(
                await new SdBackupRestoreHandler().HandleAsync(
                    BuildArgs(new { port, password = backupPw, filename })));
            Console.WriteLine("    " + restoreJson);

            Console.WriteLine("=== DONE: SD-backup round trip (create -> list -> wrong-pw-rejected -> restore) completed ===");
            // Returns 0 even when the listing check or the negative test printed FAIL; only an
            // exception produces 1.
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"EXCEPTION: {ex}");
            return 1;
        }
        finally
        {
            // Close errors are swallowed so they cannot replace the exit code or the exception
            // already reported.
            try { await StickSessionPool.CloseAsync(); } catch { }
        }
    }

    // --get-license <port>
    // Prints the stick's license information.
    private static async Task<int> RunGetLicenseAsync(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: --get-license <port>");
            return 1;
        }

        try
        {
            // The output is indented for reading. The exit code tells only whether the handler
            // threw.
            var result = await new GetLicenseHandler().HandleAsync(BuildArgs(new { port = args[1] }));
            Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("EXCEPTION: " + ex.Message);
            return 1;
        }
    }

    // --apply-license <port> <code>
    // Applies a license code to the stick.
    private static async Task<int> RunApplyLicenseAsync(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("Usage: --apply-license <port> <code>");
            return 1;
        }

        try
        {
            var result = await new ApplyLicenseHandler().HandleAsync(BuildArgs(new { port = args[1], code = args[2] }));
            Console.WriteLine(JsonSerializer.Serialize(result));
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("EXCEPTION: " + ex.Message);
            return 1;
        }
    }

    // --totp-test <port> <pin>
    // End-to-end check of both TOTP flavors against real hardware: one NON-bound entry and one
    // DOMAIN-BOUND entry (enrollment waits for a physical BOOT press), then both are deleted again.
    private static async Task<int> RunTotpTestAsync(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("Usage: --totp-test <port> <pin>");
            return 1;
        }

        string port = args[1];
        string pin = args[2];

        try
        {
            Console.WriteLine("[1] Unlocking vault...");
            // The unlock result is printed, not checked; later steps run as long as unlock did not
            // throw.
            var unlockResult = await new UnlockHandler().HandleAsync(BuildArgs(new { port, pin }));
            Console.WriteLine("    " + JsonSerializer.Serialize(unlockResult));

            Console.WriteLine("[2] Listing existing TOTP entries (regression check — pre-existing/legacy entries, if any, must still list cleanly)...");
            var listResult = await new TotpListHandler().HandleAsync(BuildArgs(new { port }));
            Console.WriteLine("    " + JsonSerializer.Serialize(listResult));

            Console.WriteLine("[3] Adding an UNBOUND entry (no domain — must behave exactly like before this change)...");
            // The label strings must match exactly across the add, show and delete steps, because
            // each step finds the entry by label.
            var addUnboundResult = await new TotpAddHandler().HandleAsync(
                BuildArgs(new { port, label = "totptest-unbound", secret = "JBFHX9CSUMMI2IFV" }));
            Console.WriteLine("    " + JsonSerializer.Serialize(addUnboundResult));

            Console.WriteLine("[4] Showing the unbound entry (no domain needed)...");
            var showUnboundResult = await new TotpShowHandler().HandleAsync(
                BuildArgs(new { port, label = "totptest-unbound" }));
            Console.WriteLine("    " + JsonSerializer.Serialize(showUnboundResult));

            Console.WriteLine();
            Console.WriteLine("[5] Adding a DOMAIN-BOUND entry (bound to 'example.com') — this WILL wait for a physical BOOT press on the stick (up to 30s). PRESS THE BUTTON NOW.");
            // If this call throws, the outer catch ends the run and the unbound entry from step 3
            // stays on the stick.
            var addBoundResult = await new TotpAddHandler().HandleAsync(
                BuildArgs(new { port, label = "totptest-bound", secret = "JBFHX9CSUMMI2IFV", domain = "example.com" }));
            Console.WriteLine("    " + JsonSerializer.Serialize(addBoundResult));

            Console.WriteLine("[6] Listing again (bound entry should show its domain, unbound should still show none)...");
            var listBoundResult = await new TotpListHandler().HandleAsync(BuildArgs(new { port }));
            Console.WriteLine("    " + JsonSerializer.Serialize(listBoundResult));

            Console.WriteLine("[7] Showing the bound entry WITH the correct domain ('example.com') — should succeed...");
            var showBoundOkResult = await new TotpShowHandler().HandleAsync(
                BuildArgs(new { port, label = "totptest-bound", domain = "example.com" }));
            Console.WriteLine("    " + JsonSerializer.Serialize(showBoundOkResult));

            Console.WriteLine("[8] Showing the bound entry WITH a WRONG domain ('evil.example') — should be REFUSED (DOMAIN_MISMATCH)...");
            // The refusal is only printed, for the operator to judge. If the handler throws
            // instead of returning a result, the cleanup below is skipped.
            var showBoundWrongResult = await new TotpShowHandler().HandleAsync(
                BuildArgs(new { port, label = "totptest-bound", domain = "evil.example" }));
            Console.WriteLine("    " + JsonSerializer.Serialize(showBoundWrongResult));

            // Cleanup runs only if every earlier step returned without throwing. Leftover entries
            // can be removed with --totp-del and the same label.
            Console.WriteLine("[9] Cleanup — deleting both test entries...");
            var delUnboundResult = await new TotpDelHandler().HandleAsync(BuildArgs(new { port, label = "totptest-unbound" }));
            Console.WriteLine("    " + JsonSerializer.Serialize(delUnboundResult));
            var delBoundResult = await new TotpDelHandler().HandleAsync(BuildArgs(new { port, label = "totptest-bound" }));
            Console.WriteLine("    " + JsonSerializer.Serialize(delBoundResult));

            Console.WriteLine("=== DONE ===");
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"EXCEPTION: {ex}");
            return 1;
        }
        finally
        {
            try { await StickSessionPool.CloseAsync(); } catch { }
        }
    }

    // --totp-display-timer-test <port> <pin>
    // Adds a throwaway TOTP entry and shows it so the operator can watch the stick display
    // return to the idle screen on its own after about 12 seconds.
    private static async Task<int> RunTotpDisplayTimerTestAsync(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("Usage: --totp-display-timer-test <port> <pin>");
            return 1;
        }

        string port = args[1];
        string pin = args[2];

        try
        {
            Console.WriteLine("[1] Unlocking vault...");
            var unlockResult = await new UnlockHandler().HandleAsync(BuildArgs(new { port, pin }));
            Console.WriteLine("    " + JsonSerializer.Serialize(unlockResult));

            Console.WriteLine("[2] Adding a throwaway unbound TOTP entry...");
            // The entry is left on the stick on purpose so the display can be watched. Remove it
            // afterwards with --totp-del <port> <pin> totptest-timerfix.
            var addResult = await new TotpAddHandler().HandleAsync(
                BuildArgs(new { port, label = "totptest-timerfix", secret = "JBFHX9CSUMMI2IFV" }));
            Console.WriteLine("    " + JsonSerializer.Serialize(addResult));

            Console.WriteLine("[3] Showing it now — WATCH THE STICK DISPLAY. It should show the code, then");
            Console.WriteLine("    revert to the idle screen on its own after ~12 seconds (0.8.2 fix).");
            var showResult = await new TotpShowHandler().HandleAsync(
                BuildArgs(new { port, label = "totptest-timerfix" }));
            Console.WriteLine("    " + JsonSerializer.Serialize(showResult));

            Console.WriteLine("=== Code is on the display now. Watch for ~12-15s, then run cleanup. ===");
            // Returns right after the show call. The display behaviour is checked by eye, not by
            // this code.
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"EXCEPTION: {ex}");
            return 1;
        }
        finally
        {
            try { await StickSessionPool.CloseAsync(); } catch { }
        }
    }

    // --totp-del <port> <pin> <label>
    // Unlocks the vault and deletes a single TOTP entry by label.
    private static async Task<int> RunTotpDelAsync(string[] args)
    {
        if (args.Length < 4)
        {
            Console.WriteLine("Usage: --totp-del <port> <pin> <label>");
            return 1;
        }

        string port = args[1];
        string pin = args[2];
        string label = args[3];

        try
        {
            // The unlock result is discarded; the delete proceeds whenever unlock returned without
            // throwing.
            await new UnlockHandler().HandleAsync(BuildArgs(new { port, pin }));
            var result = await new TotpDelHandler().HandleAsync(BuildArgs(new { port, label }));
            Console.WriteLine(JsonSerializer.Serialize(result));
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("EXCEPTION: " + ex.Message);
            return 1;
        }
        finally
        {
            try { await StickSessionPool.CloseAsync(); } catch { }
        }
    }

    // --device-info <port>
    // Prints the stick's identity/version information; no vault traffic.
    private static async Task<int> RunDeviceInfoAsync(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: --device-info <port>");
            return 1;
        }

        string port = args[1];
        try
        {
            // Unlike the vault modes, this mode neither unlocks nor closes the pooled session.
            var result = await new GetDeviceInfoHandler().HandleAsync(BuildArgs(new { port }));
            Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("EXCEPTION: " + ex.Message);
            return 1;
        }
    }
}
