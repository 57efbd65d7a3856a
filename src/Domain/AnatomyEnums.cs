/*
 * Declares seventeen body regions, eight injury states and seven organs as enumerations. Each
 * default is its first member: Head, Healthy and Brain.
 */
namespace GladiatorManager.Domain
{
    public enum BodyRegion
    {
        Head, Neck, Chest, Abdomen, Pelvis,
        UpperArmL, ForearmL, HandL, UpperArmR, ForearmR, HandR,
        ThighL, ShinL, FootL, ThighR, ShinR, FootR
    }

    public enum InjuryState { Healthy, Bruised, Cut, DeepWound, Fractured, Crushed, Severed, Destroyed }

    public enum Organ { Brain, Heart, LungL, LungR, Liver, KidneyL, KidneyR }
}
