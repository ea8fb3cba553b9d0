/*
 * Lists the export quality options: Original, P1080 and P720.
 */
using Avalonia.Controls;
using RenroLor.Desktop.Services;

namespace RenroLor.Desktop.Services.Editing;

public enum ExportQuality { Original, P1080, P720 }
