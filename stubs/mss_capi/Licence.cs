// Part of the engine stand-in: the licence state, the requests for the licence server and the
// reading of its replies, and the update check. Only a server's yes changes the state.
using System.Text.Json.Nodes;

namespace MssCapi;

sealed partial class Engine
{
    string LicensePath => Path.Combine(_dataDir, "license.json");

    JsonObject StoredLicense() =>
        File.Exists(LicensePath) ? (JsonObject)JsonNode.Parse(File.ReadAllText(LicensePath))! : new() { ["state"] = "none" };

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    JsonObject License()
    {
        var l = StoredLicense();
        var state = l.Str("state");
        long trialEnds = (long)l.Num("trialEnds");
        if (state == "trial" && trialEnds <= Now) state = "expired";
        return new()
        {
            ["state"] = state, ["daysLeft"] = state == "trial" ? (int)Math.Ceiling((trialEnds - Now) / 86400.0) : 0,
            ["key"] = l.Str("key"), ["name"] = l.Str("name"), ["trialEnds"] = trialEnds, ["updatesUntil"] = (long)l.Num("updatesUntil"),
            ["allowed"] = state is "trial" or "licensed" or "updatesExpired", ["buyUrl"] = "https://product.example/buy",
        };
    }

    bool LicenseAllowed() => License().Flag("allowed");

    JsonObject LicenseRequest(JsonObject a)
    {
        var action = a.Str("action");
        var key = a.Str("key") is { Length: > 0 } given ? given : StoredLicense().Str("key");
        if (action != "trial" && key.Length == 0) return new() { ["error"] = T("e_lic_no_key") };
        var body = new JsonObject { ["action"] = action, ["key"] = key, ["machine"] = Environment.MachineName, ["version"] = Version };
        if (a["inUse"] is { } inUse) body["inUse"] = inUse.DeepClone();
        return new() { ["url"] = Setting("licenseServer").TrimEnd('/') + "/license/" + action, ["body"] = body.ToJsonString() };
    }

    JsonObject LicenseResponse(string action, int status, string body)
    {
        if (status == 0) return new() { ["message"] = T("e_lic_offline") };
        JsonObject? reply = null;
        try { reply = JsonNode.Parse(body) as JsonObject; } catch (System.Text.Json.JsonException) { }
        if (status is < 200 or >= 300 || reply == null)
            return new() { ["message"] = reply?["message"]?.GetValue<string>() ?? T("e_lic_refused", status) };
        // The server's yes: it says what the licence now is.
        if (action != "ping")
        {
            var stored = new JsonObject { ["state"] = action == "deactivate" ? "none" : reply.Str("state") };
            foreach (var field in new[] { "key", "name", "trialEnds", "updatesUntil" })
                if (action != "deactivate" && reply[field] is { } v) stored[field] = v.DeepClone();
            File.WriteAllText(LicensePath, stored.ToJsonString());
        }
        var result = new JsonObject { ["done"] = true };
        foreach (var field in new[] { "message", "conflict", "warning", "kicked" })
            if (reply[field] is { } v) result[field] = v.DeepClone();
        return result;
    }

    JsonObject UpdateResponse(int status, string body)
    {
        JsonObject? release = null;
        try { release = JsonNode.Parse(body) as JsonObject; } catch (System.Text.Json.JsonException) { }
        if (status is < 200 or >= 300 || release == null || !System.Version.TryParse(release.Str("version"), out var latest))
            return new() { ["available"] = false, ["message"] = T("e_upd_offline") };
        var available = latest > System.Version.Parse(Version);
        return new()
        {
            ["available"] = available, ["version"] = latest.ToString(), ["url"] = release.Str("url"), ["notes"] = release.Str("notes"),
            ["message"] = available ? T("upd_available", latest) : T("e_upd_current", Version),
        };
    }
}
