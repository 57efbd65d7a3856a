using UnityEngine;
using UnityEngine.UI;

namespace GladiatorManager.UI
{
    /// <summary>
    /// Hides the RawImage until the offscreen gladiator has settled, so the
    /// game's spawn-pose frames never show.
    /// </summary>
    internal class PreviewImage : MonoBehaviour
    {
        public string Key;
        public RawImage Image;

        private void Update()
        {
            // Polled every frame. An unknown or cleared key keeps the image hidden.
            bool ready = PreviewStage.IsReady(Key);
            if (Image != null && Image.enabled != ready)
                Image.enabled = ready;
        }
    }
}
