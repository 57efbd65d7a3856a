/*
 * Tallies injury events into session counters, a per-region count and a list of the newest 400
 * events. Record updates the localized, region, armour-block, escalation and organ counts from
 * each event; Hits, knock-out, dropped-weapon, stumble and fatal counters are public fields it
 * leaves untouched.
 */
using System.Collections.Generic;
using GladiatorManager.Domain;

namespace GladiatorManager.Injury
{
    // Counters + a small ring buffer of recent injury events.
    internal static class InjuryStats
    {
        public static int Hits, Localized;
        public static int Cuts, DeepWounds, Fractures, Crushes, Severs;                 // state escalations this session
        public static int OrganHits, FatalInjuries;
        public static int KnockOuts, WeaponsDropped, Stumbles;
        public static int ArmorBlocked;                                                 // covered + not penetrated
        public static readonly Dictionary<BodyRegion, int> ByRegion = new Dictionary<BodyRegion, int>();
        public static readonly List<InjuryEvent> Recent = new List<InjuryEvent>();      // last 400 events

        public static void Record(InjuryEvent ev)
        {
            Localized++;
            // TryGetValue leaves n at 0 for an unseen region, so its first hit stores 1.
            ByRegion.TryGetValue(ev.Region, out int n); ByRegion[ev.Region] = n + 1;
            // A covered, unpenetrated hit of any kind
            // is an armour block.
            if (ev.Covered && !ev.Penetrated) ArmorBlocked++;
            // Escalations count only on a state change, so a region hit while already Cut again
            // adds nothing.
            if (ev.After != ev.Before)
                switch (ev.After)
                {
                    case InjuryState.Cut: Cuts++; break; case InjuryState.DeepWound: DeepWounds++; break;
                    case InjuryState.Fractured: Fractures++; break; case InjuryState.Crushed: Crushes++; break;
                    case InjuryState.Severed: Severs++; break;
                }
            if (ev.OrganHit.HasValue) OrganHits++;
            // On the 401st add the oldest entry is removed, keeping Count at 400.
            Recent.Add(ev); if (Recent.Count > 400) Recent.RemoveAt(0);
        }
    }
}
