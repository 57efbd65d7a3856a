// Stand-in for the host game's localizer (global namespace): the mod reads its private static
// m_locale by reflection; "LANG_RU" means Russian.
public class Localizer
{
    private static string m_locale = "LANG_EN";
}
