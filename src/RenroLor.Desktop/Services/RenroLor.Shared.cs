/*
 * Holds shared enums for plans, notice kinds, run outcomes, replay advice levels and rule roles,
 * plus string constants for perk IDs.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace RenroLor.Desktop.Services;

public enum Plan
{
    Free,
    Pro,
    Ultra,
}

public enum NoticeKind
{
    FriendRequest,
    Friends,
    Clip,
    Moment,
    Squad,
    Subscription,
    Update,
}

/// <summary>
/// Perk IDs are plain string constants, so they are compared as exact text.
/// </summary>
internal static class PerkIds
{
    public const string DirectLine = "contact";
    public const string BugReports = "bugs";
}

internal enum RunOutcome
{
    Extracted,
    Died,
    Failed,
    Left,
    Disconnected,
    NotEntered,
    Unknown,
}

internal enum ReplayAdviceLevel { Expected, Noted, Caution, OutOfBounds }

internal enum RuleRole { Counts, Decides, Agrees, BacksUp, Off }
