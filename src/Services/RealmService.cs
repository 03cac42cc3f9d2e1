/*
 * Fetches a launcher status JSON document over HTTP and turns it into a RealmStatusSnapshot with
 * two realm entries. GetStatusAsync reads the top-level success, maintenance and message fields,
 * then the classic and bots objects under realms, through helpers that return false, empty or null
 * instead of throwing when a field is missing or has another type. Any failure other than caller
 * cancellation yields a snapshot built by Unavailable, so callers get a result object rather than
 * an exception.
 */
using System.Net.Http;
using System.Text.Json;

namespace EllaVo.Services;

public sealed class RealmService
{
    /// <summary>
    /// One client is shared by all calls and instances, and each request times out after 15
    /// seconds.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// The environment variable is read on every access, so a change to it takes effect on the next
    /// call; an override must end with a slash because the path is appended by plain concatenation.
    /// </summary>
    private static string StatusUrl =>
        (Environment.GetEnvironmentVariable("LANNOTRO_SERVER_URL") ?? "http://203.0.113.10:3000/") + "api/launcher/status";

    public async Task<RealmStatusSnapshot> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await HttpClient.GetAsync(StatusUrl, cancellationToken);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // A success field that is missing or not true (or a string such as "true") counts as
            // an invalid response.
            if (!ReadBoolean(root, "success"))
            {
                return RealmStatusSnapshot.Unavailable("The launcher API returned an invalid response.");
            }

            var maintenance = ReadBoolean(root, "maintenance");
            var message = ReadString(root, "message");
            // When realms is absent, GetObject returns a default element, and the lookups below
            // then see a non-object and fall back to false or null instead of throwing.
            var realms = GetObject(root, "realms");
            var classic = GetObject(realms, "classic");
            var bots = GetObject(realms, "bots");

            // Realm names are fixed here, and each count tries its candidate field names in order
            // with the first usable integer winning; for example {"players":"12"} gives 12 when
            // playersOnline is absent.
            return new RealmStatusSnapshot
            {
                ApiAvailable = true,
                Maintenance = maintenance,
                Message = message,
                Frostborne = new RealmStatusInfo
                {
                    Name = "LannoTro - Frostborne",
                    Online = ReadBoolean(classic, "online"),
                    PlayersOnline = ReadFirstInteger(classic, "playersOnline", "players", "onlinePlayers", "population")
                },
                Shadowmourne = new RealmStatusInfo
                {
                    Name = "LannoTro - Shadowmourne",
                    Online = ReadBoolean(bots, "online"),
                    PlayersOnline = ReadFirstInteger(bots, "playersOnline", "players", "onlinePlayers"),
                    BotsOnline = ReadFirstInteger(bots, "botsOnline", "bots", "onlineBots", "botCount")
                },
                CheckedAt = DateTimeOffset.Now
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation of the caller's token is rethrown; a cancellation caused by the
            // client timeout falls through to the general handler and is reported as unavailable.
            throw;
        }
        catch (Exception ex)
        {
            return RealmStatusSnapshot.Unavailable(ex.Message);
        }
    }

    private static JsonElement GetObject(JsonElement parent, string propertyName)
    {
        // default(JsonElement) has ValueKind Undefined, which every helper here treats like a
        // missing object.
        return parent.ValueKind == JsonValueKind.Object
            && parent.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.Object
            ? value
            : default;
    }

    private static bool ReadBoolean(JsonElement parent, string propertyName)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(propertyName, out var value))
        {
            return false;
        }

        if (value.ValueKind is JsonValueKind.True)
        {
            return true;
        }

        if (value.ValueKind is JsonValueKind.False)
        {
            return false;
        }

        // A string counts as true only if bool.TryParse succeeds and yields true; "TRUE" passes,
        // while "yes" or "1" give false.
        return value.ValueKind == JsonValueKind.String
               && bool.TryParse(value.GetString(), out var parsed)
               && parsed;
    }

    private static string ReadString(JsonElement parent, string propertyName)
    {
        return parent.ValueKind == JsonValueKind.Object
               && parent.TryGetProperty(propertyName, out var value)
               && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;
    }

    private static int? ReadFirstInteger(JsonElement parent, params string[] propertyNames)
    {
        if (parent.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var propertyName in propertyNames)
        {
            if (!parent.TryGetProperty(propertyName, out var value))
            {
                continue;
            }

            // A number outside the Int32 range or with a fraction fails TryGetInt32, so the loop
            // moves on to the next candidate name instead of stopping.
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
            {
                return number;
            }

            if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var parsed))
            {
                return parsed;
            }
        }

        return null;
    }
}

/// <summary>
/// ApiAvailable shows which path built the snapshot, and ErrorMessage is set only by Unavailable.
/// </summary>
public sealed class RealmStatusSnapshot
{
    public bool ApiAvailable { get; set; }
    public bool Maintenance { get; set; }
    public string Message { get; set; } = string.Empty;
    public RealmStatusInfo Frostborne { get; set; } = new();
    public RealmStatusInfo Shadowmourne { get; set; } = new();
    public DateTimeOffset CheckedAt { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;

    public static RealmStatusSnapshot Unavailable(string errorMessage)
    {
        // Player and bot counts stay null here, which keeps an unknown count apart from zero.
        return new RealmStatusSnapshot
        {
            ApiAvailable = false,
            ErrorMessage = errorMessage,
            CheckedAt = DateTimeOffset.Now,
            Frostborne = new RealmStatusInfo { Name = "LannoTro - Frostborne", Online = false },
            Shadowmourne = new RealmStatusInfo { Name = "LannoTro - Shadowmourne", Online = false }
        };
    }
}

public sealed class RealmStatusInfo
{
    public string Name { get; set; } = string.Empty;
    public bool Online { get; set; }
    /// <summary>
    /// Null when no candidate field held a usable integer.
    /// </summary>
    public int? PlayersOnline { get; set; }
    public int? BotsOnline { get; set; }
}
