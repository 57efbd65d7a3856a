/*
 * Declares four CrowdMood values, numbered from zero, and StandTier, a struct of three public
 * floats that all default to zero.
 */
namespace GladiatorManager.Arena
{
    internal enum CrowdMood
    {
        Calm,
        Excited,
        Cheering,
        Shock,
    }

    internal struct StandTier
    {
        public float Radius;
        public float Depth;
        public float Height;
    }
}
