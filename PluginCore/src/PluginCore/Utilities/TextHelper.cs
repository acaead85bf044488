namespace PluginCore.Utilities
{
    public static class TextHelper
    {
        // Characters Windows does not allow in file and folder names
        private static readonly char[] IllegalCharacters = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        public static bool ContainsIllegalCharacter(this string text)
        {
            // Throws on a null text. An empty text never contains an illegal character.
            return text.IndexOfAny(IllegalCharacters) >= 0;
        }
    }
}
