/*
 * Declares three city enumerations. Each numbers its members from zero, so Off, Idle and None are
 * the defaults of CityPhase, FigurePose and FigureGesture.
 */
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Services;
using GladiatorManager.UI;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using Unity.Entities;
using UnityEngine;

namespace GladiatorManager.City
{
    internal enum CityPhase { Off, Loading, Walking, Leaving }

    internal enum FigurePose
    {
        Idle,
        Walk,
        Talk,
        RaiseStaff,
        Hammer,
        Sit,
        Sleep,
        Inspect,
        Trade,
        Wait,
        Strike,
        Spar,
        Lift,
        Block,
        Duck,
        Carry
    }

    internal enum FigureGesture { None, Interact, Explain, RubHands, Nod, Flex }
}
