/*
 * Serializes as a JSON object whose keys are code and device_id.
 */
using System.Text.Json.Serialization;

namespace ServiceLib.Fennenor.Account.Models;

public sealed record ActivateCodeRequest(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("device_id")] string DeviceId);
