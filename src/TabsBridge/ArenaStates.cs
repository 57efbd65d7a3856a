/*
 * Declares three internal enumerations numbered from zero in the order listed, so Idle, Drop and
 * None are their defaults.
 */
namespace GladiatorManager.TabsBridge
{
    internal enum ArenaPhase
    {
        Idle,
        Preparing,
        LoadingArena,
        SpawningFighters,
        IntroCinematic,
        Fighting,
        Finishing,
        Results,
        Cleanup,
        ReturningToSchool
    }

    internal enum BloodMark { Drop, Splat, Smear, Pool }

    /// <summary>
    /// CampaignStage has fourteen members, and a stage that was never set reads as None.
    /// </summary>
    internal enum CampaignStage
    {
        None,
        Duel,
        AmbushWait,
        AmbushJump,
        Preparing,
        BossIntro,
        ScriptedStrike,
        FirstGladiatorDeath,
        Reinforcements,
        BossBattle,
        TeamBattle,
        VictoryOrDefeat,
        Results,
        Cleanup
    }
}
