/*
 * Stand-in for the GMap.NET map control (which no reachable registry serves); it draws no map tiles.
 * Map label languages; each Description holds the culture name it matches (read by reflection).
 */
using System.ComponentModel;

namespace GMap.NET
{
    public enum LanguageType
    {
        [Description("en")] English,
        [Description("zh-TW")] ChineseTraditional,
        [Description("zh-CN")] ChineseSimplified,
        [Description("ja")] Japanese,
        [Description("ko")] Korean,
        [Description("de")] German,
        [Description("fr")] French,
        [Description("es")] Spanish,
        [Description("it")] Italian,
        [Description("ru")] Russian,
    }
}
