/*
 * Runs one vault command per process. Main validates the command and its arguments, reads the
 * vault key from the environment, opens a SecretVault over the data folder and dispatches to Get,
 * Set, Delete, Resolve or Export. Set and Delete hold the vault's lock around load, change and
 * save, while the other commands only load. A key that does not open the vault surfaces as
 * VaultKeyException and exits 3; I/O, access and JSON failures exit 1.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.SecretStore;

/// <summary>
/// NorvaNo.SecretStore: the vault key comes in NORVANO_SECRETSTORE_KEY, the vault sits in the
/// data folder (NORVANO_DATA_DIR, else ~/.norvano).
/// <list type="bullet">
/// <item><c>get &lt;id&gt;</c>: prints the value; exit 2 when the id is not stored.</item>
/// <item><c>set &lt;id&gt;</c>: stores the value read from stdin.</item>
/// <item><c>delete &lt;id&gt;</c>: removes the id and every id under <c>&lt;id&gt;/</c> (a prefix).</item>
/// <item><c>resolve</c>: OpenClaw's exec secret provider, one ResolveRequest line in, one ResolveResponse line out.</item>
/// <item><c>export &lt;id&gt;...</c>: one ExportResponse line with the ids asked for, for the Hermes secret source.</item>
/// </list>
/// A missing key, or one that does not open the vault, exits 3 with the reason on stderr and
/// nothing on stdout; usage and other failures exit 1.
/// </summary>
internal static class Program
{
    private const int ExitOk = 0;
    private const int ExitFailed = 1;
    private const int ExitNotFound = 2;
    private const int ExitKeyRefused = 3;

    private static int Main(string[] args)
    {
        // get, set and delete need exactly one id, so "get a b" is a usage error. resolve ignores
        // extra arguments, and export takes any number of ids, even none.
        var command = args.Length > 0 ? args[0] : string.Empty;
        var needsId = command is "get" or "set" or "delete";
        if (command is not ("get" or "set" or "delete" or "resolve" or "export")
            || (needsId && (args.Length != 2 || string.IsNullOrWhiteSpace(args[1]))))
        {
            Console.Error.WriteLine("usage: NorvaNo.SecretStore get <id> | set <id> (value on stdin) | delete <id-or-prefix> | resolve | export <id>...");
            return ExitFailed;
        }

        var key = System.Environment.GetEnvironmentVariable(OpenClawMcpBridgeConfig.SecretStoreKeyEnvVar);
        if (string.IsNullOrWhiteSpace(key))
        {
            Console.Error.WriteLine($"{OpenClawMcpBridgeConfig.SecretStoreKeyEnvVar} is not set.");
            return ExitKeyRefused;
        }

        // The key is trimmed, so one read with a trailing newline opens the same vault.
        var vault = new SecretVault(OpenClawService.GetNorvaNoDataDirectory(), key.Trim());
        try
        {
            // export with no ids receives args[1..] as an empty array and prints empty values and
            // errors.
            return command switch
            {
                "get" => Get(vault, args[1]),
                "set" => Set(vault, args[1], Console.In.ReadToEnd().TrimEnd('\r', '\n')),
                "delete" => Delete(vault, args[1]),
                "resolve" => Resolve(vault, Console.In.ReadLine()),
                _ => Export(vault, args[1..]),
            };
        }
        catch (VaultKeyException ex)
        {
            SecretStoreLog.Logger.LogWarning("SecretStore {Command} refused: {Reason}", command, ex.Message);
            Console.Error.WriteLine(ex.Message);
            return ExitKeyRefused;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            SecretStoreLog.Logger.LogError(ex, "SecretStore {Command} failed", command);
            Console.Error.WriteLine($"SecretStore {command} failed: {ex.Message}");
            return ExitFailed;
        }
    }

    private static int Get(SecretVault vault, string id)
    {
        if (!vault.Load().TryGetValue(id, out var value))
        {
            Console.Error.WriteLine($"Secret '{id}' not found.");
            return ExitNotFound;
        }

        // No trailing newline is written, so captured output is exactly the stored value.
        Console.Out.Write(value);
        return ExitOk;
    }

    private static int Set(SecretVault vault, string id, string value)
    {
        // Only trailing CR and LF were trimmed: "abc\r\n" stores "abc", and leading or inner
        // newlines are kept. A stdin holding only a newline is refused here.
        if (value.Length == 0)
        {
            Console.Error.WriteLine($"No value for '{id}' on stdin.");
            return ExitFailed;
        }

        // The lock spans load to save, so two concurrent set or delete runs cannot each save a map
        // that lacks the other's change. A lock not gained within its deadline throws IOException
        // and exits 1.
        using (vault.Lock())
        {
            var secrets = vault.Load();
            secrets[id] = value;
            vault.Save(secrets);
        }

        return ExitOk;
    }

    private static int Delete(SecretVault vault, string idOrPrefix)
    {
        // "mcp-bridge" removes "mcp-bridge" and "mcp-bridge/agent-secret" but not "mcp-bridge-x".
        // The comparison is ordinal, so matching is case-sensitive.
        var prefix = idOrPrefix.EndsWith('/') ? idOrPrefix : idOrPrefix + "/";
        using (vault.Lock())
        {
            var secrets = vault.Load();
            var removed = secrets.Keys
                .Where(id => id == idOrPrefix || id.StartsWith(prefix, StringComparison.Ordinal))
                .ToList();
            // When nothing matched, the command exits 0 without rewriting the file.
            if (removed.Count == 0)
                return ExitOk;

            foreach (var id in removed)
                secrets.Remove(id);
            vault.Save(secrets);
        }

        return ExitOk;
    }

    private static int Resolve(SecretVault vault, string? line)
    {
        var request = string.IsNullOrWhiteSpace(line)
            ? null
            : JsonSerializer.Deserialize(line, ResolveJsonContext.Default.ResolveRequest);
        // An empty line, a JSON null, or a request without Ids is refused here. A malformed line
        // throws JsonException and exits 1 through Main.
        if (request?.Ids is null)
        {
            Console.Error.WriteLine("resolve expects one ResolveRequest JSON line on stdin.");
            return ExitFailed;
        }

        var secrets = vault.Load();
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var errors = new Dictionary<string, ResolveError>(StringComparer.Ordinal);
        foreach (var id in request.Ids)
        {
            if (secrets.TryGetValue(id, out var value))
                values[id] = value;
            else
                errors[id] = new ResolveError($"Secret '{id}' not found.");
        }

        // Missing ids go into errors while the rest still resolve. errors is null when every id
        // was found, and the exit code stays 0 either way.
        var response = new ResolveResponse(values, errors.Count > 0 ? errors : null);
        Console.Out.WriteLine(JsonSerializer.Serialize(response, ResolveJsonContext.Default.ResolveResponse));
        return ExitOk;
    }

    private static int Export(SecretVault vault, string[] ids)
    {
        var secrets = vault.Load();
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            if (secrets.TryGetValue(id, out var value))
                values[id] = value;
            else
                errors[id] = "not found";
        }

        // Unlike resolve, errors is always present, and it is empty when every id was found.
        Console.Out.WriteLine(JsonSerializer.Serialize(new ExportResponse(values, errors), ExportJsonContext.Default.ExportResponse));
        return ExitOk;
    }
}
