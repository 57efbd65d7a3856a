/*
 * Holds one battle in progress, a member of a team fight, a chapter's progress record, and a
 * fallen gladiator's record. BattleSession mixes single-duel fields with campaign, ambush and team
 * fields. Its lists start empty, while Opponent and Ambusher stay null until assigned.
 */
using System.Collections.Generic;

namespace GladiatorManager.Domain
{
    public class BattleSession
    {
        public string SessionId;
        public string GladiatorId;
        public Difficulty Difficulty;
        public GladiatorData Opponent;
        public int RewardGold;
        public int RewardXp;
        public BattleState State;
        public int Round;
        public bool Champion;
        public string ChampionStyle;
        public float CombatPower;
        public int Interruptions;
        public int Restarts;
        public bool ConfirmedDeath;
        public string DeathCause;
        public double DeathRoll = 1d;
        public long LastCheckpointUtc;
        /// <summary>
        /// Kept apart from the gladiator's own Injuries list. Adding existing InjuryRecord objects
        /// here shares them, so changing one changes both unless they are copied.
        /// </summary>
        public List<InjuryRecord> CheckpointInjuries = new List<InjuryRecord>();
        public string Campaign;
        public int CampaignLevel;
        public List<string> OpponentItems = new List<string>();
        public GladiatorData Ambusher;
        public List<string> AmbusherItems = new List<string>();
        public bool Sacrifice;
        public int OpponentSpears;
        public int AmbusherSpears;
        public List<string> Allies = new List<string>();
        public float EnemyTeamPower;
        /// <summary>
        /// Each TeamOpponent bundles its own gladiator, spear count, power and items, alongside the
        /// single Opponent and Ambusher fields above.
        /// </summary>
        public List<TeamOpponent> TeamOpponents = new List<TeamOpponent>();
        public int BaseRewardGold;
    }

    public class TeamOpponent
    {
        public GladiatorData Opponent;
        public int Spears;
        public float Power;
        public List<string> Items = new List<string>();
    }

    public class ChapterProgress
    {
        public int Completed;
        public bool Done;
        public int Attempts;
        public int Defeats;
        public bool Sacrificed;
        public string SacrificedName;
        public long CompletedUtc;
    }

    public class FallenRecord
    {
        public GladiatorData Gladiator;
        public string KilledByNameEn;
        public string KilledByNameRu;
        public Difficulty Difficulty;
        public string BattleId;
        public long DiedUtcTicks;
        public string CauseKey;
    }
}
