/*
 * Groups three compile-time constants. As const fields, their values are copied into any assembly
 * that uses them when it is built.
 */
namespace GladiatorManager.Domain
{
    public static class ThrowingSpear
    {
        public const string Id = "tribal_throwspear";
        public const string Content = "WEAPON_TRIBAL_THROWN_SPEAR";
        public const int MaxCarried = 4;
    }
}
