/*
 * Declares the fourteen Shot values, numbered from zero in the order listed, so Establishing is
 * the default.
 */
using GladiatorManager.Arena;
using GladiatorManager.Core;
using Landfall.TABS;
using Unity.Entities;
using UnityEngine;

namespace GladiatorManager.Cinematic
{
    internal enum Shot
    {
        Establishing,
        IntroRed,
        IntroBlue,
        IntroTwoShot,
        Wide,
        Medium,
        Orbit,
        OverShoulderRed,
        OverShoulderBlue,
        LowAngle,
        CloseCombat,
        Finisher,
        Crowd,
        VictoryCrowd
    }
}
