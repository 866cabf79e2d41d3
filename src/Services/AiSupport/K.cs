namespace DaltaZo.Services.AiSupport
{
    /// <summary>
    /// Hidden string table (the session id's format): the encoded string is not part of these
    /// sources, so it returns string.Empty, which Guid.ToString reads as its default format.
    /// </summary>
    internal static class K
    {
        public static string WenZi() => string.Empty;
    }
}
