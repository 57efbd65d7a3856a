// Stand-in for the host game's localizer (global namespace): the mod reads its private static
// m_locale by reflection ("LANG_RU" means Russian) and asks it for the current font.
using TMPro;

public class Localizer
{
    private static string m_locale = "LANG_EN";
    private static TMP_FontAsset _font;

    /// <summary>The font for the current language; a blank placeholder (no font art here).</summary>
    public static TMP_FontAsset GetCurrentFont(FontUsage usage)
    {
        if (_font == null) _font = UnityEngine.ScriptableObject.CreateInstance<TMP_FontAsset>();
        _font.name = m_locale + " " + usage;
        return _font;
    }
}
