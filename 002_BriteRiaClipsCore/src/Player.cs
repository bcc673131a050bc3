/*
 * Two immutable records: a player whose Steam ID, name and avatar bind to snake_case JSON keys,
 * and the parameters of a device-code sign-in.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriteRia.Clips.Core;

public sealed record Player(
    [property:JsonPropertyName("steam_id")]string SteamId,
    [property:JsonPropertyName("name")]string Name,
    [property:JsonPropertyName("avatar")]string Avatar);

public sealed record DeviceCode(string Code,string UserCode,string VerificationUri,
    string VerificationUriComplete,int ExpiresIn,int Interval);
