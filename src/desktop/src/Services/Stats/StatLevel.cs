namespace RenroLor.Desktop.Services.Stats;

internal enum StatLevel { Normal, Warn, Bad }
