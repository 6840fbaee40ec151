using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValraLor;

/// <summary>
/// Persists the client-computed owner-secret hash and salt per supporter in
/// "supporter-owner-secrets.json": supporter id, then room id, then { Hash, Salt }. The room id ""
/// holds the account-wide secret. Supporter ids compare ordinally, room ids case-insensitively.
/// All state is guarded by sync; every change is written before the call returns.
/// </summary>
internal sealed class SupporterOwnerSecretStore
{
    private const string AccountKey = "";

    private sealed record OwnerSecret(string Hash, string Salt);

    private readonly object sync = new();
    private readonly string statePath;
    private Dictionary<string, Dictionary<string, OwnerSecret>> secretsBySupporter;

    internal SupporterOwnerSecretStore(string dataDirectory)
    {
        statePath = Path.Combine(dataDirectory, "supporter-owner-secrets.json");
        Dictionary<string, Dictionary<string, OwnerSecret>> stored = File.Exists(statePath)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, OwnerSecret>>>(File.ReadAllText(statePath)) ?? []
            : [];
        secretsBySupporter = Copy(stored);
    }

    /// <summary>
    /// The rooms with a room-level secret; the account-wide secret is not listed.
    /// </summary>
    internal IReadOnlyList<string> GetRoomIdsWithSecret(string supporterId)
    {
        lock (sync)
        {
            return secretsBySupporter.TryGetValue(supporterId, out Dictionary<string, OwnerSecret>? secrets)
                ? secrets.Keys.Where(roomId => roomId.Length > 0).Order(StringComparer.OrdinalIgnoreCase).ToList()
                : [];
        }
    }

    internal void SetAccountSecret(string supporterId, string hash, string salt) =>
        SetRoomSecret(supporterId, AccountKey, hash, salt);

    internal void RemoveAccountSecret(string supporterId) =>
        RemoveRoomSecret(supporterId, AccountKey);

    internal void SetRoomSecret(string supporterId, string roomId, string hash, string salt)
    {
        lock (sync)
        {
            CommitLocked(next =>
            {
                if (!next.TryGetValue(supporterId, out Dictionary<string, OwnerSecret>? secrets))
                    next[supporterId] = secrets = new Dictionary<string, OwnerSecret>(StringComparer.OrdinalIgnoreCase);
                secrets[roomId] = new OwnerSecret(hash, salt);
            });
        }
    }

    internal void RemoveRoomSecret(string supporterId, string roomId)
    {
        lock (sync)
        {
            if (!secretsBySupporter.TryGetValue(supporterId, out Dictionary<string, OwnerSecret>? secrets)
                || !secrets.ContainsKey(roomId))
            {
                return;
            }

            CommitLocked(next =>
            {
                next[supporterId].Remove(roomId);
                if (next[supporterId].Count == 0)
                    next.Remove(supporterId);
            });
        }
    }

    /// <summary>
    /// Returns true when the supporter had any secret stored.
    /// </summary>
    internal bool RemoveAllSecrets(string supporterId)
    {
        lock (sync)
        {
            if (!secretsBySupporter.ContainsKey(supporterId))
                return false;

            CommitLocked(next => next.Remove(supporterId));
            return true;
        }
    }

    /// <summary>
    /// Checks a plaintext password against the room's secret, or the account-wide secret when the
    /// room has none. A null supporter id never matches.
    /// </summary>
    internal bool Verify(string? supporterId, string roomId, string password)
    {
        OwnerSecret? secret;
        lock (sync)
        {
            if (supporterId is null
                || !secretsBySupporter.TryGetValue(supporterId, out Dictionary<string, OwnerSecret>? secrets)
                || !(secrets.TryGetValue(roomId, out secret) || secrets.TryGetValue(AccountKey, out secret)))
            {
                return false;
            }
        }

        // Client hash form: lower-case hex of SHA-256 over the UTF-8 bytes of salt + password.
        string computed = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret.Salt + password)));
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(computed),
            Encoding.UTF8.GetBytes(secret.Hash.ToLowerInvariant()));
    }

    private static Dictionary<string, Dictionary<string, OwnerSecret>> Copy(
        Dictionary<string, Dictionary<string, OwnerSecret>> source) =>
        source.ToDictionary(
            entry => entry.Key,
            entry => new Dictionary<string, OwnerSecret>(entry.Value, StringComparer.OrdinalIgnoreCase),
            StringComparer.Ordinal);

    /// <summary>
    /// Applies the change to a copy, writes it to a temporary file moved over the state file, and
    /// only then replaces the in-memory state, so a failed write throws and changes nothing.
    /// </summary>
    private void CommitLocked(Action<Dictionary<string, Dictionary<string, OwnerSecret>>> change)
    {
        Dictionary<string, Dictionary<string, OwnerSecret>> next = Copy(secretsBySupporter);
        change(next);
        string tempPath = statePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(next));
        File.Move(tempPath, statePath, overwrite: true);
        secretsBySupporter = next;
    }
}
