/*
 * Positional records with value equality describe one squad member and a member list per game.
 */
using System.Collections.Generic;

namespace RenroLor.Desktop.Services.Squad;

internal sealed record SquadMemberState(
    string Id,
    string Name,
    bool Owner,
    bool Online,
    string Game);

internal sealed record SquadGroup(
    string Game,
    IReadOnlyList<string> Members);
