/*
 * Names the two edges of a segment, Start and End.
 */
namespace RenroLor.Desktop.Services.Editing;

internal enum SegmentEdge { Start, End }
