/*
 * Shared palette and canvas sorting order for UI built in code; UiFactory takes its overlay
 * sorting order and button colors from here.
 */
using UnityEngine;
using UnityEngine.UI;
using GladiatorManager.Core;
using GladiatorManager.Persistence;
using TMPro;

namespace GladiatorManager.UI
{
    internal static class Theme
    {
        /// <summary>
        /// Overlay canvases built by UiFactory get this order, so they draw above canvases with a
        /// lower order.
        /// </summary>
        public const int SortingOrder = 5000;

        /// <summary>
        /// Near-black at 0.82 alpha, so what lies beneath stays faintly visible.
        /// </summary>
        public static readonly Color Dim = new Color(0.04f, 0.03f, 0.02f, 0.82f);
        /// <summary>
        /// Color32 channels are 0 to 255, so alpha 245 is about 0.96 opaque.
        /// </summary>
        public static readonly Color Stone = new Color32(43, 38, 32, 245);
        public static readonly Color StoneLight = new Color32(58, 51, 42, 255);
        public static readonly Color Leather = new Color32(90, 59, 36, 255);
        public static readonly Color Bronze = new Color32(176, 128, 58, 255);
        public static readonly Color BronzeDark = new Color32(110, 78, 34, 255);
        public static readonly Color Gold = new Color32(227, 179, 90, 255);
        public static readonly Color Parchment = new Color32(234, 223, 200, 255);
        public static readonly Color Muted = new Color32(168, 156, 134, 255);
        public static readonly Color Win = new Color32(156, 194, 106, 255);
        public static readonly Color Loss = new Color32(208, 90, 72, 255);
    }
}
