namespace DaltaZo.Services.AiSupport
{
    /// <summary>
    /// Hidden string table (request field names and client name of the support service): the
    /// encoded strings are not part of these sources, so every called entry returns string.Empty.
    /// </summary>
    internal static class Xx_0
    {
        public static string Du_1() => string.Empty;
        public static string Du_2() => string.Empty;
        public static string Tu_3() => string.Empty;
    }
}
