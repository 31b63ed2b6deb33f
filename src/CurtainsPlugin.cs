/*
 * Plugin entry point that ties the handshake, the settings and piece registration together. Awake
 * binds the settings and hooks registration to Jotunn's vanilla-prefab event, registering at once
 * if the scene already exists. Update runs a catch-up registration, a handshake tick and the piece
 * gate once a second, then handles the resize keys on clients with graphics every frame. OnDestroy
 * unhooks the event and shuts down the handshake and the pieces.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Utils;
using UnityEngine;

namespace DalraLia
{
    /// <summary>
    /// DalraLia: draped curtains you hang with the hammer, with tie-backs, optional cloth physics and keys to resize a placed curtain.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public sealed class CurtainsPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.telnotia.curtains";
        public const string Name = "DalraLia";
        public const string Version = "0.2.1";

        ConfigEntry<bool> _allowRemote;

        void Awake()
        {
            ServerHandshake.LocalPieces = CurtainPieces.RegisteredNames; // the roster to hand a client once the server is on
            _allowRemote = Config.Bind("Safety", "AllowOnRemoteServers", false,
                "Force the curtain pieces on even when the server has not confirmed it runs DalraLia. Normally leave this off: they appear automatically on servers that have it, and a server without it deletes placed pieces.");
            CurtainsConfig.Bind(Config);

            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabs;
            // Register's own flag keeps a later event from repeating this.
            if (ZNetScene.instance) OnVanillaPrefabs();

            Logger.LogInfo($"DalraLia {Version} loaded" + (CurtainAssets.Headless ? " (headless server)" : "") + ".");
        }

        void OnDestroy()
        {
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;
            ServerHandshake.Shutdown();
            CurtainPieces.Shutdown(Logger);
        }

        void OnVanillaPrefabs()
        {
            // A failure is logged rather than thrown and leaves IsRegistered false, so Update
            // retries once a second while the scene and ObjectDB exist.
            try { CurtainPieces.Register(Logger); }
            catch (System.Exception e) { Logger.LogError("Curtains registration failed: " + e); }
        }

        float _nextGate;

        void Update()
        {
            CurtainPerf.Tick(Logger);
            if (Time.unscaledTime >= _nextGate)
            {
                // Unscaled time keeps the one-second cadence going while the game is paused or
                // time-scaled.
                _nextGate = Time.unscaledTime + 1f;
                // A late-loading mod can fire OnVanillaPrefabsAvailable before this plugin's handler is attached; never
                // leave the set permanently empty if it already fired by then.
                if (!CurtainPieces.IsRegistered && ZNetScene.instance && ObjectDB.instance) OnVanillaPrefabs();
                // The handshake ticks before the gate, so a reset made in this tick is applied in
                // the same pass.
                ServerHandshake.Tick();
                CurtainPieces.UpdateGate(_allowRemote.Value, Logger);
            }
            if (CurtainAssets.Headless) return;
            HandleResizeKeys();
        }

        static void HandleResizeKeys()
        {
            var player = Player.m_localPlayer;
            if (!player || Typing()) return;
            // Each press changes one dimension by 0.25 m; GetKeyDown fires once per press, and
            // wider wins if both keys go down in the same frame.
            float dir = Input.GetKeyDown(CurtainsConfig.Wider) ? 0.25f
                      : Input.GetKeyDown(CurtainsConfig.Narrower) ? -0.25f : 0f;
            if (dir == 0f) return;
            var hover = player.GetHoverObject();
            var control = hover ? hover.GetComponentInParent<CurtainControl>() : null;
            if (!control) return;
            // Shift sends the step to height instead of width, e.g. Shift with the wider key asks
            // for 0 width and +0.25 height.
            bool tall = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            control.TryResize(tall ? 0f : dir, tall ? dir : 0f, out var denied);
            // TryResize reports a refusal through denied, shown top-left.
            if (denied != null) player.Message(MessageHud.MessageType.TopLeft, denied);
        }

        static bool Typing()
        {
            // Resize keys are ignored while chat, console, text input, menu or inventory is open,
            // so typing brackets does not resize a curtain.
            return (Chat.instance && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible()
                || Menu.IsVisible() || (InventoryGui.instance && InventoryGui.IsVisible());
        }
    }
}
