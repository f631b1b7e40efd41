namespace GarsaNex.Util.Extensions;

internal static class ObjectExtensions
{
    /// <summary>
    /// The value's text, "" for null.
    /// </summary>
    internal static string FromObject(this object? value) => value?.ToString() ?? "";
}
