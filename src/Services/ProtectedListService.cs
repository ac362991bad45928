using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Exports and imports keyed lists (whitelist or blacklist) wrapped
/// in an HMAC-SHA256 integrity container.
///
/// This stops accidental corruption, tampering, and import of a raw, unsigned JSON dump.
/// It does NOT make a list "original": the HMAC is keyed with a per-user, DPAPI-protected
/// secret, so a profile can verify its own lists but cannot forge or authorize another
/// profile's lists.
/// </summary>
public sealed class ProtectedListService
{
    private const string Header = "SYSSIGN-PROTECTED-LIST/1";
    private const string DataPrefix = "DATA:";
    private const string HmacPrefix = "HMAC:";
    private const string TypePrefix = "# Type:";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>Per-user HMAC key, stored DPAPI-protected under the data folder.</summary>
    private static string KeyPath => Path.Combine(SettingsService.DataFolder, "listkey.bin");
    private static byte[]? _key;

    /// <summary>Export any keyed list (whitelist or blacklist). <paramref name="listType"/> is
    /// "Whitelist" or "Blacklist" and is bound into the HMAC so the type can't be swapped.</summary>
    public void Save<T>(string filePath, string listType, IEnumerable<T> items)
    {
        var json = JsonSerializer.Serialize(items.ToList(), JsonOptions);
        var dataB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        var hmac = ComputeHmac(listType + "\n" + dataB64);

        var sb = new StringBuilder();
        sb.AppendLine(Header);
        sb.AppendLine("# SysSign Inspector Pro protected list. DO NOT EDIT.");
        sb.AppendLine("# Integrity is verified on import (HMAC-SHA256).");
        sb.AppendLine($"{TypePrefix} {listType}");
        sb.AppendLine($"# Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"{DataPrefix} {dataB64}");
        sb.AppendLine($"{HmacPrefix} {hmac}");

        File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(false));
    }

    public enum LoadStatus { Ok, Tampered, WrongType, NotProtected, Error }

    public sealed class LoadResult<T>
    {
        public LoadStatus Status { get; init; }
        public List<T> Items { get; init; } = new();
        public string Message { get; init; } = "";
    }

    public LoadResult<T> Load<T>(string filePath, string expectedType)
    {
        try
        {
            var lines = File.ReadAllLines(filePath);
            if (lines.Length == 0 || lines[0].Trim() != Header)
                return new LoadResult<T> { Status = LoadStatus.NotProtected,
                    Message = "This file is not a SysSign protected list." };

            var type = Line(lines, TypePrefix);
            var dataB64 = Line(lines, DataPrefix);
            var storedHmac = Line(lines, HmacPrefix);

            if (string.IsNullOrEmpty(dataB64) || string.IsNullOrEmpty(storedHmac))
                return new LoadResult<T> { Status = LoadStatus.NotProtected,
                    Message = "The protected list is missing its data or signature." };

            var recomputed = ComputeHmac(type + "\n" + dataB64);
            if (!FixedTimeEquals(recomputed, storedHmac))
                return new LoadResult<T> { Status = LoadStatus.Tampered,
                    Message = "Integrity check FAILED. The file was modified after it was saved (or was created on another machine). It will NOT be imported." };

            if (!string.Equals(type, expectedType, StringComparison.OrdinalIgnoreCase))
                return new LoadResult<T> { Status = LoadStatus.WrongType,
                    Message = $"This file is a '{type}' list, not a '{expectedType}' list." };

            var json = Encoding.UTF8.GetString(Convert.FromBase64String(dataB64));
            var items = JsonSerializer.Deserialize<List<T>>(json, JsonOptions) ?? new List<T>();
            return new LoadResult<T> { Status = LoadStatus.Ok, Items = items, Message = "OK" };
        }
        catch (Exception ex)
        {
            return new LoadResult<T> { Status = LoadStatus.Error, Message = ex.Message };
        }
    }

    private static string Line(string[] lines, string prefix) =>
        lines.FirstOrDefault(l => l.TrimStart().StartsWith(prefix, StringComparison.Ordinal))
            ?.Trim() is { } l ? l[prefix.Length..].Trim() : "";

    private string ComputeHmac(string content)
    {
        using var h = new HMACSHA256(GetOrCreateKey());
        return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(content)));
    }

    private static bool FixedTimeEquals(string a, string b)
    {
        var ba = Encoding.ASCII.GetBytes(a);
        var bb = Encoding.ASCII.GetBytes(b);
        return ba.Length == bb.Length && CryptographicOperations.FixedTimeEquals(ba, bb);
    }

    /// <summary>Per-user HMAC key, generated once and DPAPI-protected so it can't be read off disk
    /// by another account. A list signed here can only be verified by this user profile.</summary>
    private static byte[] GetOrCreateKey()
    {
        if (_key != null) return _key;
        // A key file that cannot be read is reported, not replaced: a new key would leave every
        // list saved before unverifiable.
        if (File.Exists(KeyPath))
            return _key = ProtectedData.Unprotect(File.ReadAllBytes(KeyPath), null, DataProtectionScope.CurrentUser);

        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            Directory.CreateDirectory(SettingsService.DataFolder);
            File.WriteAllBytes(KeyPath, ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser));
        }
        catch { /* proceed with an in-memory key, kept for the rest of the session */ }
        return _key = key;
    }
}
