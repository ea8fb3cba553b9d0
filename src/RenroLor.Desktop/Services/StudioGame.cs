using System.Collections.Generic;

namespace RenroLor.Desktop.Services;

// ═══════════════════════════════════════════════════════════════════════════════
// A game — an id, a display name, and the executables it runs as.
// ═══════════════════════════════════════════════════════════════════════════════
internal sealed record StudioGame(string Id, string Name, IReadOnlyList<string> Executables);
