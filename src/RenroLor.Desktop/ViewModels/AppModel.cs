/*
 * Declares view-model enums for navigation pages, friend relationship states and activity entry
 * kinds.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Media;
using RenroLor.Desktop.Services;
using RenroLor.Desktop.Services.Editing;

namespace RenroLor.Desktop.ViewModels;

public enum Page { Home, Clips, Squad, Friends, Records, Journal, Games, Cloud, Team, Settings }

public enum FriendState
{
    Friends,
    Received,
    Sent,
}

public enum ActivityKind { Info, Recording, Clip, Moment, Warning, Error }
