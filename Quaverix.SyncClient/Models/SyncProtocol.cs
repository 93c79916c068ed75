/*
 * Records for the push and pull exchange with the hub. A push sends a batch of PushChangeDto
 * entries, and a pull returns PullChangeDto items together with the hub's SyncedAt time.
 */
using System.Text.Json.Serialization;

namespace Quaverix.SyncClient.Models;

// Outbox → Hub 推送請求
public record PushRequestDto(IReadOnlyList<PushChangeDto> Changes);

// Hub → Agent 拉取回應
public record PullResponseDto(
    IReadOnlyList<PullChangeDto> Changes,
    DateTime SyncedAt);

/// <summary>
/// RecordData is typed as object, so the serializer writes it as nested JSON rather than as a
/// quoted string.
/// </summary>
public record PushChangeDto(
    string TableName,
    string NaturalKey,
    string Operation,
    object RecordData,
    DateTime UpdatedAt);

/// <summary>
/// Explicit camelCase names bind the hub's JSON whatever naming policy the serializer uses.
/// </summary>
public record PullChangeDto(
    [property: JsonPropertyName("ledgerId")] int LedgerId,
    [property: JsonPropertyName("tableName")] string TableName,
    [property: JsonPropertyName("naturalKey")] string NaturalKey,
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("recordData")] string RecordData,
    [property: JsonPropertyName("sourceUpdatedAt")] DateTime SourceUpdatedAt,
    [property: JsonPropertyName("sourceAppName")] string SourceAppName,
    [property: JsonPropertyName("sourceAppType")] string SourceAppType,
    [property: JsonPropertyName("version")] int Version = 1);
