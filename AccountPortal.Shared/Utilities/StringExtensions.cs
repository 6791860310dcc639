namespace AccountPortal.Shared.Utilities;

public static class StringExtensions
{
    private static readonly char[] InvalidRowKeyCharacters = { '|', '/', '\\', '?', '#', '%', '\'', '+', '"' };

    /// <summary>
    /// False when the text holds any character that a table row key cannot take.
    /// </summary>
    public static bool IsRowKeyValid(this string text)
    {
        return text.IndexOfAny(InvalidRowKeyCharacters) < 0;
    }
}
