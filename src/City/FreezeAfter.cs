using System;
using UnityEngine;
using GladiatorManager.Core;
using GladiatorManager.Domain;
using GladiatorManager.Services;
using Object = UnityEngine.Object;

namespace GladiatorManager.City
{
    /// <summary>
    /// Lets a figure's animator run for a short while, then switches it off and
    /// removes itself.
    /// </summary>
    internal class FreezeAfter : MonoBehaviour
    {
        public float Seconds = 0.5f;
        void Update()
        {
            // This uses scaled time, so it never counts down while the time scale is zero.
            Seconds -= Time.deltaTime;
            if (Seconds <= 0f)
            {
                // Leave the figure standing exactly where it was left.
                FigureAnimator f = GetComponent<FigureAnimator>();
                if (f != null) f.enabled = false;
                // This removes only this component, not the figure.
                Destroy(this);
            }
        }
    }
}
