using System;
using UnityEngine;

namespace GladiatorManager.City
{
    /// <summary>
    /// One thing the player can walk up to and use.
    /// </summary>
    internal class CityInteractable
    {
        public string Id;
        public Vector3 Position;

        /// <summary>How close the player has to be.</summary>
        public float Radius = 2.4f;
        /// <summary>
        /// A function rather than a string, so the prompt is worked out each time it is asked for.
        /// </summary>
        public Func<string> Prompt;
        public bool Enabled = true;
        public Action Use;

        /// <summary>The place's own name, not the verb.</summary>
        public string Place;
    }
}
