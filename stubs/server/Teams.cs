// The stand-in service's teams. A team comes with Ultra, and an account here never has it (the licence
// check refuses every key), so no team can exist: the list says why, and making one is refused.
using System.Text.Json.Nodes;
using static Routes;

internal static class TeamRoutes
{
    private const string Ultra = "Teams come with Ultra. This account is on Free.";
    private const int MaxSeats = 5;

    public static void Map(WebApplication app, ServerState s, string A)
    {
        var t = A + "/teams";
        app.MapGet(t, (string id, HttpRequest r) =>
        {
            lock (s.Lock)
            {
                if (s.Caller(r, id) is not { } a) return Error(401, "Sign in again.");
                return Ok(new JsonObject
                {
                    ["teams"] = new JsonArray(), ["canCreate"] = a.Plan == "ultra", ["seats"] = MaxSeats,
                    ["reason"] = a.Plan != "ultra" ? Ultra : "",
                });
            }
        });
        app.MapPost(t, (string id, HttpRequest r) =>
        {
            lock (s.Lock) return s.Caller(r, id) is null ? Error(401, "Sign in again.") : Error(403, Ultra);
        });
    }
}
