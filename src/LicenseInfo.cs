/*
 * Holds licence status fields as plain settable properties with defaults: state "none", empty
 * strings, zero numbers, not allowed.
 */
using System.Net.Http;
using System.Text.Json;

namespace MultiSyncStudio;

public sealed class LicenseInfo
{
    public string State { get; set; } = "none";
    public int DaysLeft { get; set; }
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public long TrialEnds { get; set; }
    public long UpdatesUntil { get; set; }
    public bool Allowed { get; set; }
    public string BuyUrl { get; set; } = "";
}
