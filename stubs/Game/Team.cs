// Stand-in for the host game's team enum (Landfall.TABS).
namespace Landfall.TABS
{
    public enum Team { Red, Blue }
}
