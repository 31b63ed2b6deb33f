/*
 * Binds the client settings and exposes them through properties that fall back to their defaults
 * until Bind runs: cloth physics on, right bracket for wider, left bracket for narrower.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace DalraLia
{
    /// <summary>
    /// Client settings: cloth physics on or off, and the key pair that resizes a placed curtain.
    /// </summary>
    internal static class CurtainsConfig
    {
        static ConfigEntry<bool> _clothPhysics;
        static ConfigEntry<KeyCode> _wider, _narrower;

        /// <summary>
        /// Treated as on when read before Bind.
        /// </summary>
        public static bool ClothPhysics => _clothPhysics == null || _clothPhysics.Value;
        public static KeyCode Wider => _wider?.Value ?? KeyCode.RightBracket;
        public static KeyCode Narrower => _narrower?.Value ?? KeyCode.LeftBracket;

        public static void Bind(ConfigFile config)
        {
            _clothPhysics = config.Bind("Look", "ClothPhysics", true,
                "Unity cloth physics (wind via vanilla GlobalWind, pushed by players). Off = static drapes, cheapest.");
            // Binding also switches CurtainPerf off; no setting here turns it back on.
            CurtainPerf.Enabled = false;
            _wider = config.Bind("Resize", "WiderKey", KeyCode.RightBracket, "While aiming at a curtain: wider. Hold Shift for taller.");
            _narrower = config.Bind("Resize", "NarrowerKey", KeyCode.LeftBracket, "While aiming at a curtain: narrower. Hold Shift for shorter.");
        }
    }
}
