namespace RenroLor.Desktop.Services.Squad;

// The offset between this machine's clock and the squad service's. Each answer the squad
// service gives is a sample — (local request time, server time, local answer time) — and the
// tightest of recent round trips is the best one (NTP's clock filter: the round trip that spent
// the least time on the wire is the one least distorted by it).
internal sealed class SquadClock
{
    private const int Keep = 8;

    private readonly List<(long Round, long Offset)> _samples = [];

    // The offset taken from the tightest of the kept round trips.
    public long OffsetMs { get; private set; }
    public bool Synced => _samples.Count > 0;
    public long UncertaintyMs => _samples.Count == 0 ? long.MaxValue : _samples.Min(s => s.Round) / 2;

    public void AddSample(long sentLocalMs, long receivedLocalMs, long serverMs)
    {
        var round = receivedLocalMs - sentLocalMs;
        if (round is < 0 or > 30_000) return; // backwards clock, or a stall too long to bound
        // The server is assumed to stamp its time halfway through the trip: sent 1000, received
        // 1100, server 5050 gives offset 5050 - 1050 = 4000.
        _samples.Add((round, serverMs - (sentLocalMs + receivedLocalMs) / 2));
        // Only the eight newest samples count, so an old tight round trip ages out.
        if (_samples.Count > Keep) _samples.RemoveAt(0);
        OffsetMs = _samples.MinBy(s => s.Round).Offset; // the tightest round trip
    }

    public long ToServer(long localMs) => localMs + OffsetMs;
    public long ToLocal(long serverMs) => serverMs - OffsetMs;
}
