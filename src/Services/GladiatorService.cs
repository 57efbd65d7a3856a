/*
 * Defines two result types: OpResult, a small value type for success or failure that carries an
 * error key, and RewardSummary, the collected outcome of one battle.
 */
using System.Collections.Generic;
using GladiatorManager.Domain;

namespace GladiatorManager.Services
{
    public struct OpResult
    {
        public bool Ok;
        public string Error;
        public static OpResult Success() { return new OpResult { Ok = true }; }
        /// <summary>
        /// Error stays null on success; Fail stores the given key as it is.
        /// </summary>
        public static OpResult Fail(string key) { return new OpResult { Ok = false, Error = key }; }
    }

    public class RewardSummary
    {
        public int ActionXp;
        public DuelResult Result;
        public int Gold;
        public int Xp;
        public int LevelsGained;
        public bool AlreadyRewarded;
        public List<InjuryRecord> Injuries = new List<InjuryRecord>();
        public bool Died;
        public string GladiatorId;
        public string CauseKey;
        public int Round;
        public int NextRound;
        public bool Bankrupt;
    }
}
