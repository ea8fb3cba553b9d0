// Stand-in for the user's own RenroLor online service: the
// accounts, cloud clips, friends, referrals, feedback, update feed, squads (Squads.cs) and teams (Teams.cs) the app calls, with its state in
// memory and uploaded files in a folder. The licence check refuses every key, so every account stays
// on Free; contact, a licence perk, refuses too. Google sign-in is a plain page that hands back a sign-in
// code, and no mail is ever sent.
// Start: renrolor-server --port 5080 [--data <folder>] [--releases <folder of RenroLor-<version>.zip>]
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var options = Args(args);
var data = options.GetValueOrDefault("--data") ?? Path.Combine(Path.GetTempPath(), "renrolor-server-" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(data);
var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{options.GetValueOrDefault("--port") ?? "5080"}");
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
var app = builder.Build();
var state = new ServerState(data, options.GetValueOrDefault("--releases"));
Routes.Map(app, state);
SquadRoutes.Map(app, state);
app.Run();
return;

static Dictionary<string, string> Args(string[] args)
{
    var map = new Dictionary<string, string>();
    for (var i = 0; i + 1 < args.Length; i += 2) map[args[i]] = args[i + 1];
    return map;
}

/// <summary>Everything the service knows, in memory; uploaded files in its data folder.</summary>
internal sealed class ServerState(string data, string? releases)
{
    public readonly object Lock = new();
    public readonly string Data = data;
    public readonly string? Releases = releases;
    public readonly Dictionary<string, Account> Accounts = [];
    public readonly Dictionary<string, string> Tokens = [];        // token → account
    public readonly Dictionary<string, string> SignInCodes = [];   // one-time code → account
    public readonly Dictionary<string, Referral> Referrals = [];   // code → referral
    public readonly Dictionary<string, string> Activated = [];     // device → code it counted for
    public readonly List<Report> Reports = [];

    public static string Id(int bytes = 8) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    public static string Code(int length = 8) => new(Enumerable.Range(0, length).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[RandomNumberGenerator.GetInt32(32)]).ToArray());
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public string Folder(string name)
    {
        var folder = Path.Combine(Data, name);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>The account behind a Bearer token, when it is the account the path names.</summary>
    public Account? Caller(HttpRequest request, string id)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") && Tokens.TryGetValue(header[7..], out var owner) && owner == id ? Accounts[id] : null;
    }

    public string NewToken(Account account)
    {
        var token = Id(24);
        Tokens[token] = account.Id;
        return token;
    }
}

internal sealed class Account
{
    public string Id = ServerState.Id();
    public string Name = "";
    public string Plan = "free";                                 // what the licence left it: always free here
    public string? Email;
    public string? Password;
    public string? Handle;
    public long HandleChangeAt;
    public bool Google;
    public bool HideBadge;
    public string FriendCode = ServerState.Code();
    public readonly List<Clip> Clips = [];
    public readonly HashSet<string> Friends = [];
    public readonly HashSet<string> Sent = [];                   // requests this account sent
    public string Game = "";
    public string? Invite;
    public long Seen;                                            // last presence, 0 = offline
    public long OnlineSince, GameSince;
    public bool Online => Seen > 0 && ServerState.Now - Seen < 3 * 60_000;

    public const long Limit = 5L * 1024 * 1024 * 1024;
    public long Used => Clips.Sum(c => c.Size);

    public JsonObject Json() => new()
    {
        ["id"] = Id, ["name"] = Name, ["handle"] = Handle, ["plan"] = Plan, ["planLabel"] = "Free",
        ["storage"] = new JsonObject { ["used"] = Used, ["limit"] = Limit }, ["clips"] = Clips.Count,
        ["planKey"] = null, ["friendCode"] = FriendCode, ["handleChangeAt"] = HandleChangeAt, ["hideBadge"] = HideBadge,
        ["lines"] = 1080, ["maxClip"] = 100L * 1024 * 1024, ["maxSeconds"] = 40, ["email"] = Email,
        ["emailVerified"] = Email != null && !Google ? false : Google, ["google"] = Google, ["watermark"] = true,
        ["hasPassword"] = Password != null,
    };
}

internal sealed class Clip
{
    public string Id = ServerState.Id();
    public string Code = ServerState.Code(10);
    public string? LocalId;
    public string Title = "", Game = "", Visibility = "unlisted";
    public long Recorded, Size;
    public double Seconds;
    public bool Uploaded, Thumb, Featured;
    public int Views;
    public long PartBytes;
    public int Parts;
    public JsonArray Markers = [];

    public JsonObject Json() => new()
    {
        ["id"] = Id, ["code"] = Code, ["localId"] = LocalId, ["title"] = Title, ["game"] = Game, ["recorded"] = Recorded,
        ["seconds"] = Seconds, ["size"] = Size, ["uploaded"] = Uploaded, ["thumb"] = Thumb, ["visibility"] = Visibility,
        ["featured"] = Featured, ["views"] = Views,
    };
}

internal sealed class Referral
{
    public string Code = ServerState.Code(8);
    public string Secret = ServerState.Id(16);
    public string Pc = "", Device = "", Name = "";
    public readonly HashSet<string> Friends = [];
    public const int Needed = 3, RewardDays = 30;

    public JsonObject Json(string server, bool withSecret)
    {
        var json = new JsonObject
        {
            ["code"] = Code, ["link"] = $"{server}/i/{Code}", ["friends"] = Friends.Count, ["notCounted"] = 0,
            ["needed"] = Needed, ["toGo"] = Needed - Friends.Count % Needed, ["rewardDays"] = RewardDays,
            ["rewards"] = new JsonArray(),
            ["done"] = false,
        };
        if (withSecret) json["secret"] = Secret;
        return json;
    }
}

internal sealed record Report(long Id, string Secret, string Kind, string Title, string Text, long Created);
