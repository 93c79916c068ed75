/*
 * Immutable record pairing two flags, success and reseed-required, with value-based equality.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

namespace Quaverix.SyncClient.Services;

public record HeartbeatResult(bool Success, bool ReseedRequired);
