/*
 * Caches the symbol list of each terminal path. A list is fetched on demand by sending a symbols
 * command through the given send function; the reply comes later through OnResult, which stores it
 * and raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MT5TradeManager.Core;

namespace MT5TradeManager.Services;

// The symbol names each MT5 terminal offers, asked from the reader per terminal path.
public sealed class SymbolCatalog(Func<object, bool> send)
{
    private readonly Dictionary<string, List<string>> byPath = new();
    /// <summary>
    /// Time of the last request for each path, so an unanswered request is sent again after six
    /// seconds.
    /// </summary>
    private readonly Dictionary<string, DateTime> askedAt = new();

    public event Action? Changed;

    public List<string>? For(string path) => byPath.TryGetValue(path, out var names) ? names : null;

    // Asks the reader for a path's symbols, unless they are known or were asked for in the
    // last six seconds; force asks again regardless.
    public void Request(string path, bool force = false)
    {
        if (force) askedAt.Remove(path);
        else if (byPath.ContainsKey(path) || (askedAt.TryGetValue(path, out var asked)
            && DateTime.UtcNow - asked < TimeSpan.FromSeconds(6))) return;
        askedAt[path] = DateTime.UtcNow;
        // A new id tags every request; replies are matched by their command name and path.
        send(new Dictionary<string, object?> { ["cmd"] = "symbols", ["id"] = Guid.NewGuid().ToString("N"), ["path"] = path });
    }

    public void OnResult(string path, OrderResult res)
    {
        if (res.Cmd != "symbols" || res.Extra == null
            || !res.Extra.TryGetValue("symbols", out var node) || node.ValueKind != JsonValueKind.Array) return;
        // Null or empty names are dropped, and each reply replaces the whole list for its path.
        byPath[path] = node.EnumerateArray().Select(e => e.GetString() ?? "")
            .Where(n => n != "").ToList();
        Changed?.Invoke();
    }
}
