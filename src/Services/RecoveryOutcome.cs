/*
 * Declares three recovery outcomes, with Nothing as the default value.
 */
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Services;
using GladiatorManager.TabsBridge;
using Landfall.TABS;
using UnityEngine;

namespace GladiatorManager.Services
{
    public enum RecoveryOutcome { Nothing, DeathKept, Rematch }
}
