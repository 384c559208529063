/*
 * Reads quota fields from a nested "quota" object or from the top-level object, returning null for
 * malformed JSON or a non-positive limit.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LauncherVI.Engine;

/// <summary>
/// Quota returned by the managed repository service.
/// </summary>
internal sealed record RepositoryQuota(
    string Scope,
    long LimitBytes,
    long RemainingBytes,
    string ResetAt)
{
    internal static RepositoryQuota? Parse(string json)
    {
        try
        {
            JsonNode? root = JsonNode.Parse(json);
            // A "quota" property that isn't an object yields null, so the root itself is read.
            JsonObject? quota = root is JsonObject rootObject ? rootObject["quota"] as JsonObject : null;
            JsonNode? node = quota ?? root;
            if (node is not JsonObject record)
            {
                return null;
            }

            long limit = ReadLong(record["limitBytes"]);
            long remaining = ReadLong(record["remainingBytes"]);
            // A missing, non-integer or zero limit reads as 0 and rejects the record.
            if (limit <= 0)
            {
                return null;
            }

            // A non-string scope or resetAt makes GetValue<string> throw, which the catch turns
            // into null.
            return new RepositoryQuota(
                record["scope"]?.GetValue<string>() ?? string.Empty,
                limit,
                Math.Max(0, remaining),
                record["resetAt"]?.GetValue<string>() ?? string.Empty);
        }
        catch (Exception ex)
            when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Yields 0 for an absent node or a value not convertible to long, such as 12.5.
    /// </summary>
    internal static long ReadLong(JsonNode? node)
        => node is JsonValue value && value.TryGetValue(out long number)
            ? number
            : 0L;
}
