/*
 * Cost quote for healing one gladiator, with ordinary and limb injuries counted and priced apart
 * and Total summing both costs.
 */
using GladiatorManager.Domain;

namespace GladiatorManager.Services
{
    public class HealQuote
    {
        public bool CanHeal;
        public string ReasonKey;
        public int Ordinary;         // count of simple injuries
        public bool OrdinaryFree;
        public int OrdinaryCost;
        public int Limbs;            // count of limb injuries
        public int LimbCost;
        public int Total => OrdinaryCost + LimbCost;
    }
}
