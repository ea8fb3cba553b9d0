namespace RenroLor.Desktop.Services.Cloud;

using System.Net.Http;
using System.Text.Json.Nodes;

using RenroLor.Desktop;
using RenroLor.Desktop.Services.Editing;

/// <summary>
/// A team's calls to the server: its list, one team, its members, its clips, its brand kits and
/// its reviews, each signed in with the account's token.
/// </summary>
internal sealed class TeamApi(CloudApi api, string account, string token)
{
    private readonly CloudApi _api = api;
    private readonly string _account = account, _token = token;

    /// <summary>
    /// For account "a1" this gives "/v1/accounts/a1/teams", and every other path here builds on it.
    /// </summary>
    private string Teams => "/v1/accounts/" + _account + "/teams";
    private string Team(string team) => Teams + "/" + team;

    /// <summary>The teams this account is in.</summary>
    public async Task<TeamList> ListAsync() =>
        TeamList.From(await _api.CallAsync(HttpMethod.Get, Teams, _token));

    /// <summary>A new team by its name.</summary>
    public async Task<TeamInfo> CreateAsync(string name) =>
        TeamInfo.From(await _api.CallAsync(HttpMethod.Post, Teams, _token, new JsonObject { ["name"] = name }));

    /// <summary>One team, as the server describes it.</summary>
    public async Task<TeamInfo> GetAsync(string team) =>
        TeamInfo.From(await _api.CallAsync(HttpMethod.Get, Team(team), _token));

    /// <summary>The team with its new name.</summary>
    public async Task<TeamInfo> RenameAsync(string team, string name) =>
        TeamInfo.From(await _api.CallAsync(HttpMethod.Patch, Team(team), _token, new JsonObject { ["name"] = name }));

    /// <summary>The days after which the team removes things; null sends zero.</summary>
    public async Task<TeamInfo> SetRemoveAfterAsync(string team, int? days) =>
        TeamInfo.From(await _api.CallAsync(HttpMethod.Patch, Team(team), _token,
            new JsonObject { ["removeAfterDays"] = days ?? 0 }));

    /// <summary>Delete the team; the request carries the confirming word.</summary>
    public Task DeleteAsync(string team) =>
        _api.CallAsync(HttpMethod.Delete, Team(team), _token, new JsonObject { ["confirm"] = "DELETE" });

    /// <summary>Accept a pending team.</summary>
    public async Task<TeamInfo> AcceptAsync(string team) =>
        TeamInfo.From(await _api.CallAsync(HttpMethod.Post, Team(team) + "/accept", _token, new JsonObject()));

    /// <summary>Turn a pending team away.</summary>
    public Task DeclineAsync(string team) =>
        _api.CallAsync(HttpMethod.Post, Team(team) + "/decline", _token, new JsonObject());

    /// <summary>Leave a team you're in.</summary>
    public Task LeaveAsync(string team) =>
        _api.CallAsync(HttpMethod.Post, Team(team) + "/leave", _token, new JsonObject());

    /// <summary>Someone in, by an @handle or a friend code; anything else is sent as a handle.</summary>
    public async Task<TeamInfo> InviteAsync(string team, string who, string role)
    {
        // The role is always sent, whichever way the person is named.
        var body = new JsonObject { ["role"] = role };
        // Surrounding spaces are dropped first, so "  @ann " is sent as the handle "ann".
        string text = who.Trim();
        // The '@' check comes before the code check, so "@ABCD1234" goes as the handle "ABCD1234"
        // and never as a code.
        if (text.StartsWith('@')) body["handle"] = text[1..];
        else if (FriendCodeLike(text)) body["code"] = text;
        else body["handle"] = text;
        return TeamInfo.From(await _api.CallAsync(HttpMethod.Post, Team(team) + "/members", _token, body));
    }

    /// <summary>Someone's new role.</summary>
    public async Task<TeamInfo> SetRoleAsync(string team, string member, string role) =>
        TeamInfo.From(await _api.CallAsync(HttpMethod.Patch, Team(team) + "/members/" + member, _token,
            new JsonObject { ["role"] = role }));

    /// <summary>Someone out of the team.</summary>
    /// <returns>The team after the change.</returns>
    public async Task<TeamInfo> RemoveAsync(string team, string member) =>
        TeamInfo.From(await _api.CallAsync(HttpMethod.Delete, Team(team) + "/members/" + member, _token));

    /// <summary>The team's shared videos.</summary>
    public async Task<IReadOnlyList<TeamClip>> ClipsAsync(string team) =>
        await _api.CallAsync(HttpMethod.Get, Team(team) + "/clips", _token) is { } node
            && node["clips"] is JsonArray clips
            ? clips.Select(TeamClip.From).ToList()
            : [];

    /// <summary>A new shared video: its details first, then the thumb when there is one, then its file.</summary>
    public async Task<TeamClip> AddClipAsync(string team, JsonObject details, string video,
        string? thumb, IProgress<int>? progress = null, CancellationToken cancel = default)
    {
        // The details are posted first because the server's reply holds the clip id that the thumb
        // and file paths need.
        TeamClip clip = TeamClip.From(await _api.CallAsync(HttpMethod.Post, Team(team) + "/clips",
            _token, details));
        // When the server already reports the clip as uploaded, neither the thumb nor the file is
        // sent.
        if (clip.Uploaded) return clip;
        string path = Team(team) + "/clips/" + clip.Id;
        // A thumb path that is missing on disk is skipped without an error. Only a ".png" ending
        // gives "image/png"; any other ending is sent as JPEG.
        if (thumb is not null && File.Exists(thumb))
            await _api.PutFileAsync(path + "/thumb", _token, thumb,
                thumb.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg", cancel);
        // The video goes last. The returned clip is marked uploaded locally and is not read back
        // from the server.
        await _api.UploadVideoToAsync(path, _token, video, progress, cancel);
        return clip with { Uploaded = true };
    }

    /// <summary>The video with the given changes.</summary>
    public async Task<TeamClip> UpdateClipAsync(string team, string clip, JsonObject changes) =>
        TeamClip.From(await _api.CallAsync(HttpMethod.Patch, Team(team) + "/clips/" + clip,
            _token, changes));

    /// <summary>Delete the video.</summary>
    public Task DeleteClipAsync(string team, string clip) =>
        _api.CallAsync(HttpMethod.Delete, Team(team) + "/clips/" + clip, _token);

    /// <summary>The shared video's file, to your disk.</summary>
    public Task DownloadClipAsync(string team, string clip, string file, CancellationToken cancel = default) =>
        _api.DownloadAsync(Team(team) + "/clips/" + clip + "/video", _token, file, cancel);

    // The brand: the team's kits, and a kit's files.

    /// <summary>The team's brand kits.</summary>
    public async Task<IReadOnlyList<TeamKit>> KitsAsync(string team) =>
        await _api.CallAsync(HttpMethod.Get, Team(team) + "/brand", _token) is { } node
            && node["kits"] is JsonArray kits
            ? kits.Select(TeamKit.From).ToList()
            : [];

    /// <summary>A new kit by its details.</summary>
    public async Task<TeamKit> AddKitAsync(string team, JsonObject kit) =>
        TeamKit.From(await _api.CallAsync(HttpMethod.Post, Team(team) + "/brand", _token, kit));

    /// <summary>The kit with the given changes.</summary>
    public async Task<TeamKit> UpdateKitAsync(string team, string kit, JsonObject changes) =>
        TeamKit.From(await _api.CallAsync(HttpMethod.Patch, Team(team) + "/brand/" + kit, _token, changes));

    /// <summary>Delete the kit.</summary>
    public Task DeleteKitAsync(string team, string kit) =>
        _api.CallAsync(HttpMethod.Delete, Team(team) + "/brand/" + kit, _token);

    /// <summary>The kit's logo or intro or outro file — a logo picture, an intro/outro video.</summary>
    /// <returns>The kit, now with its new version.</returns>
    public async Task<TeamKit> PutKitFileAsync(string team, string kit, string kind, string file,
        CancellationToken cancel = default)
    {
        // Only the kind "logo" is sent as PNG; every other kind is sent as MP4.
        await _api.PutFileAsync(Team(team) + "/brand/" + kit + "/" + kind, _token, file,
            kind == "logo" ? "image/png" : "video/mp4", cancel);
        // The kit is read again after the upload so the caller gets the version that the new file
        // produced.
        return TeamKit.From(await _api.CallAsync(HttpMethod.Get, Team(team) + "/brand/" + kit, _token));
    }

    /// <summary>Take the kit's logo or intro or outro off.</summary>
    public async Task<TeamKit> DeleteKitFileAsync(string team, string kit, string kind) =>
        TeamKit.From(await _api.CallAsync(HttpMethod.Delete, Team(team) + "/brand/" + kit + "/" + kind, _token));

    /// <summary>A kit's files in the machine's folder, by version in the name, fetched once.</summary>
    public async Task<BrandStyle?> FetchKitAsync(string team, TeamKit kit, CancellationToken cancel = default)
    {
        // Each team has its own folder under the data directory. CreateDirectory does nothing when
        // the folder already exists.
        string folder = Path.Combine(AppPaths.DataDir, "Brand", team);
        Directory.CreateDirectory(folder);

        async Task<string?> fetch(string kind, long version, string extension)
        {
            // A version of zero or less means the kit has no file of this kind, so nothing is
            // fetched.
            if (version <= 0) return null;
            // For kit "k1" with logo version 7 this is "k1-logo-7.png". The invariant culture
            // keeps the version as plain digits.
            string file = Path.Combine(folder, $"{kit.Id}-{kind}-{version.ToString(
                System.Globalization.CultureInfo.InvariantCulture)}{extension}");
            // A file already named with this version is reused, so each version is downloaded only
            // once.
            if (File.Exists(file)) return file;
            // older versions go first, so the folder doesn't keep growing.
            foreach (string old in Directory.EnumerateFiles(folder, kit.Id + "-" + kind + "-*"))
                try { File.Delete(old); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            // The download writes straight to the versioned name that the next call checks for.
            await _api.DownloadAsync($"{Team(team)}/brand/{kit.Id}/{kind}", _token, file, cancel);
            return file;
        }
        // The three files are fetched one after another, in the order logo, intro, outro. A kind
        // with no version passes null.
        return kit.ToBrand(
            await fetch("logo", kit.Logo, ".png"),
            await fetch("intro", kit.Intro, ".mp4"),
            await fetch("outro", kit.Outro, ".mp4"));
    }

    /// <summary>The team's reviews.</summary>
    public async Task<IReadOnlyList<TeamReview>> ReviewsAsync(string team) =>
        await _api.CallAsync(HttpMethod.Get, Team(team) + "/reviews", _token) is { } node
            && node["reviews"] is JsonArray reviews
            ? reviews.Select(TeamReview.From).ToList()
            : [];

    /// <summary>A shared video up for review for some hours; the title and the password are sent
    /// only when given.</summary>
    public async Task<TeamReview> AddReviewAsync(string team, string clip, string title, int hours, string password)
    {
        // The clip and the hours are always sent.
        var body = new JsonObject { ["clip"] = clip, ["hours"] = hours };
        // A blank or whitespace-only title is left out, and any other title is trimmed.
        if (!string.IsNullOrWhiteSpace(title)) body["title"] = title.Trim();
        // The password is never trimmed. Only an empty one is left out, so a password of spaces is
        // still sent.
        if (!string.IsNullOrEmpty(password)) body["password"] = password;
        return TeamReview.From(await _api.CallAsync(HttpMethod.Post, Team(team) + "/reviews", _token, body));
    }

    /// <summary>One review with its feedback.</summary>
    public async Task<(TeamReview Review, IReadOnlyList<TeamFeedback> Feedback)> ReviewAsync(
        string team, string review)
    {
        // When the reply has no "feedback" array, the feedback list comes back empty.
        JsonNode? node = await _api.CallAsync(HttpMethod.Get, Team(team) + "/reviews/" + review, _token);
        return (TeamReview.From(node),
            node?["feedback"] is JsonArray items ? items.Select(TeamFeedback.From).ToList() : []);
    }

    /// <summary>The review's hours, changed.</summary>
    public async Task<TeamReview> SetReviewHoursAsync(string team, string review, int hours) =>
        TeamReview.From(await _api.CallAsync(HttpMethod.Patch, Team(team) + "/reviews/" + review,
            _token, new JsonObject { ["hours"] = hours }));

    /// <summary>Delete a review.</summary>
    public Task DeleteReviewAsync(string team, string review) =>
        _api.CallAsync(HttpMethod.Delete, Team(team) + "/reviews/" + review, _token);

    /// <summary>Feedback on a review at a time in the video, rounded to hundredths of a second.</summary>
    public async Task<TeamFeedback> ReplyAsync(string team, string review, double time, string text) =>
        TeamFeedback.From(await _api.CallAsync(HttpMethod.Post,
            Team(team) + "/reviews/" + review + "/feedback", _token,
            new JsonObject { ["time"] = Math.Round(time, 2), ["text"] = text }));

    /// <summary>A feedback item resolved or open again.</summary>
    public async Task<TeamFeedback> ResolveAsync(string team, string review, long feedback, bool resolved) =>
        TeamFeedback.From(await _api.CallAsync(HttpMethod.Patch,
            $"{Team(team)}/reviews/{review}/feedback/{feedback}", _token,
            new JsonObject { ["resolved"] = resolved }));

    /// <summary>
    /// This decides between a friend code and a handle in InviteAsync. A false result sends the
    /// text as a handle.
    /// </summary>
    internal static bool FriendCodeLike(string text)
    {
        // Dashes and spaces are ignored, so "ABCD-1234" and "ABCD 1234" both become "ABCD1234".
        // That result passes the check, while "abcd1234" fails because lowercase letters are not
        // accepted.
        string bare = text.Replace("-", "").Replace(" ", "");
        return bare.Length == 8 && bare.All(c => char.IsAsciiDigit(c) || char.IsAsciiLetterUpper(c));
    }
}
