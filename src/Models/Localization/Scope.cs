namespace DaltaZo.Models.Localization
{
    /// <summary>Названия материалов сводки арматуры и кладочного раствора.</summary>
    internal static class Scope
    {
        private static readonly Dictionary<string, string> Texts = new()
        {
            ["string_cornière_40x40x4mm"] = "Уголок стальной 40×40×4 мм"
        };

        /// <summary>Текст по ключу; для неизвестного ключа возвращается сам ключ.</summary>
        public static string GetLocalizedString(string key) => Texts.TryGetValue(key, out var text) ? text : key;
    }
}
