using System.Diagnostics.CodeAnalysis;

namespace ServiceLib.Common;

public static class Extension
{
    public static bool IsNullOrEmpty([NotNullWhen(false)] this string? value) => string.IsNullOrEmpty(value);

    public static bool IsNotEmpty([NotNullWhen(true)] this string? value) => !string.IsNullOrEmpty(value);

    public static string TrimEx(this string? value) => value?.Trim() ?? string.Empty;

    /// <summary>Wraps a path in double quotes for a command line, unless it is empty or quoted already.</summary>
    public static string AppendQuotes(string? value) =>
        string.IsNullOrEmpty(value) ? string.Empty : value.StartsWith('"') ? value : $"\"{value}\"";
}
