/*
 * Declares the twelve WoundLook values as an internal enumeration numbered from zero, so CutLight
 * is the default.
 */
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Services;
using GladiatorManager.TabsBridge;
using Landfall.TABS;
using UnityEngine;

namespace GladiatorManager.Injury
{
    internal enum WoundLook
    {
        CutLight,
        CutDeep,
        Stab,
        Bruise,
        Abrasion,
        Drip,
        GroundSplat,
        StumpCap,
        ArmorScratch,
        ArmorDent,
        ArmorPuncture,
        BloodSmear
    }
}
