/*
 * Accumulates one body region's wound and bone levels, severing, destruction, totals and hit
 * count, and folds them into a single injury state.
 */
using GladiatorManager.Domain;

namespace GladiatorManager.Injury
{
    // One body region's running state.
    internal class RegionInfo
    {
        public int Wound;      // 0 none 1 cut 2 deep wound
        public int Bone;       // 0 none 1 bruised 2 fractured 3 crushed
        public bool Severed, Destroyed;
        public float Total;
        public float CutBleed;
        public int Hits;

        public InjuryState State
        {
            get
            {
                // Checks run from worst to mildest and the first match wins, so Bone 2 with Wound
                // 2 reads Fractured, and a bruise shows only when there is no wound.
                if (Destroyed) return InjuryState.Destroyed;
                if (Severed) return InjuryState.Severed;
                if (Bone == 3) return InjuryState.Crushed;
                if (Bone == 2) return InjuryState.Fractured;
                if (Wound == 2) return InjuryState.DeepWound;
                if (Wound == 1) return InjuryState.Cut;
                if (Bone == 1) return InjuryState.Bruised;
                return InjuryState.Healthy;
            }
        }
    }
}
