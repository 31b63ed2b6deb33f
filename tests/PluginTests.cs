/*
 * Checks the plug-in's lifecycle in the in-process game. It covers the config file written on load
 * and a changed setting applied on restart. It checks the 36 hammer pieces and their parts after a
 * late load. Shutdown must remove those pieces and the network handlers and forget the server's
 * answer. The tests also check the performance report. Destroying World.Host.Manager unloads the
 * plug-in, and World.Host.LoadPlugin brings it back. Tests that unload it load it again, so later
 * tests in the "Engine" collection find it in place. Servers supplies the dedicated server's
 * startup log and a port to join.
 */
using System.IO;
using System.Linq;
using DalraLia;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("Engine")]
    public class PluginTests
    {
        readonly Servers _servers;

        public PluginTests(Servers servers) { _servers = servers; }

        /// <summary>
        /// Pieces on the Hammer table whose category entry is "Curtains"; empty while the plug-in
        /// is unloaded.
        /// </summary>
        static GameObject[] CurtainsTab()
        {
            var hammer = PieceManager.Instance.GetPieceTable("Hammer");
            return hammer.m_pieces.Where(p => hammer.m_categories[p] == "Curtains").ToArray();
        }

        [Fact]
        public void Load_writes_the_settings_and_an_edited_value_takes_effect_on_the_next_start()
        {
            // The written config must hold each default value and the description comment for it.
            var text = File.ReadAllText(World.ConfigPath);
            foreach (var line in new[] { "AllowOnRemoteServers = false", "ClothPhysics = true", "WiderKey = RightBracket", "NarrowerKey = LeftBracket",
                                         "## Force the curtain pieces on", "## Unity cloth physics", "## While aiming at a curtain: wider", "## While aiming at a curtain: narrower" })
                Assert.Contains(line, text);

            // WithSetting swaps the line for the action only; the log shows the plug-in loading
            // with the edited value, and the last assertion shows the old value back afterwards.
            var log = World.Output(() => World.WithSetting("WiderKey = RightBracket", "WiderKey = Equals", () => Assert.Equal(KeyCode.Equals, CurtainsConfig.Wider)));
            Assert.Contains("[Info   :DalraLia] DalraLia 0.2.1 loaded.", log);
            // The dedicated server's load line was captured into Started before it listened.
            Assert.Contains("[Info   :DalraLia] DalraLia 0.2.1 loaded (headless server).", _servers.Started);
            Assert.Equal(KeyCode.RightBracket, CurtainsConfig.Wider);
        }

        [Fact]
        public void A_late_load_puts_36_pieces_on_the_hammer_at_once_with_all_their_parts()
        {
            // Unloading first proves the tab starts empty, so everything checked below comes from
            // the one LoadPlugin call.
            UnityEngine.Object.DestroyImmediate(World.Host.Manager);
            Assert.Empty(CurtainsTab());
            var log = World.Output(World.Host.LoadPlugin);
            Assert.Contains("Curtains: 36 pieces on the hammer (Curtains tab).", log);

            // The game's hanging cloth door supplies the place effect, shared by reference with
            // every curtain.
            var door = ZNetScene.instance.GetPrefab("piece_cloth_hanging_door").GetComponent<Piece>();
            var pieces = CurtainsTab();
            Assert.Equal(36, pieces.Length);
            foreach (var prefab in pieces)
            {
                var def = CurtainPieces.Defs.Single(d => d.Prefab == prefab.name);
                var piece = prefab.GetComponent<Piece>();
                Assert.Equal(def.Name, piece.m_name);
                Assert.Equal(def.Description, piece.m_description);
                Assert.Same(def.Fabric.Icon, piece.m_icon);
                Assert.NotNull(piece.m_icon);
                // An empty resource list means the pieces cost nothing to build.
                Assert.Empty(piece.m_resources);
                Assert.Same(door.m_placeEffect, piece.m_placeEffect);
                Assert.Same(prefab, ZNetScene.instance.GetPrefab(prefab.name));
                Assert.True(prefab.GetComponent<BoxCollider>());
                Assert.True(prefab.transform.Find("Rod").GetComponent<MeshFilter>().sharedMesh);
                Assert.Equal(2, prefab.GetComponentsInChildren<Transform>(true).Count(t => t.name == "Finial"));
                // Each piece has two finials and four snap points tagged "snappoint".
                Assert.Equal(4, prefab.GetComponentsInChildren<Transform>(true).Count(t => t.name == "_snappoint" && t.gameObject.tag == "snappoint"));
                var layers = prefab.GetComponentsInChildren<CurtainCloth>(true);
                // A fabric with an Under layer gets a second cloth layer; exactly one layer, the
                // front, can be tied back.
                Assert.Equal(def.Fabric.Under != null ? 2 : 1, layers.Length);
                var front = layers.Single(l => l.Tieable);
                foreach (var tie in new[] { front.TieL, front.TieR })
                {
                    // Ties start hidden, and have both bow children exactly when the fabric uses a
                    // ribbon bow.
                    Assert.False(tie.gameObject.activeSelf);
                    Assert.Equal(def.Fabric.RibbonBow, tie.Find("BowFront") != null && tie.Find("BowBack") != null);
                }
            }
            // After 1.1 s of engine time the player's build list holds all 36.
            Engine.Run(1.1f);
            Assert.Equal(36, World.Player.GetBuildPieces().Count(p => pieces.Contains(p.gameObject)));
        }

        [Fact]
        public void Shutdown_takes_the_pieces_off_the_hammer_and_unregisters_the_handshake_and_the_servers_answer()
        {
            World.Join(_servers.WithPlugin);
            try
            {
                var handlers = World.Handlers();
                // The four network handlers are registered under the stable hash codes of these
                // names.
                var names = new[] { "DalraLia_Ping", "DalraLia_Pong", "DalraLia_Hello", "DalraLia_Pieces" }.Select(n => n.GetStableHashCode()).ToArray();
                Assert.All(names, h => Assert.True(handlers.Contains(h)));
                Assert.True(ServerHandshake.ServerHasMod);

                // Unloading must take the pieces off, remove all four handlers and clear the
                // server's answer, so Allows refuses even with true.
                UnityEngine.Object.DestroyImmediate(World.Host.Manager);
                Assert.Empty(CurtainsTab());
                Assert.All(names, h => Assert.False(handlers.Contains(h)));
                Assert.False(ServerHandshake.ServerHasMod);
                Assert.False(ServerHandshake.Allows("renreren_curtain_black_satin_2x2", true));
                // Loads the plug-in again so later tests still have it.
                World.Host.LoadPlugin();
            }
            finally { World.NewSession(true); }
        }

        [Fact]
        public void The_perf_report_logs_our_cost_and_the_cloth_layers_when_enabled()
        {
            // Removes every existing curtain, so the report counts only the one placed below,
            // which has two cloth layers.
            foreach (var other in UnityEngine.Object.FindObjectsByType<CurtainControl>(FindObjectsSortMode.None)) UnityEngine.Object.DestroyImmediate(other.gameObject);
            World.Place("renreren_curtain_black_over_sheer_2x2");
            CurtainPerf.Enabled = true;
            try
            {
                var log = World.Output(() => Engine.Run(10.1f));
                // Over 10.1 s of engine time two report lines are expected; only the second is
                // checked in detail.
                var lines = log.Split('\n').Where(l => l.Contains("Curtains perf (10 s): our code")).ToArray();
                Assert.Equal(2, lines.Length);
                // 33.3 ms is 1000 / 30, the frame time at 30 fps.
                Assert.Matches(@" 2 cloth layers, 2 simulating \([1-9]\d* cloth verts\) \| game frame 33\.3 ms \(30 fps\)", lines[1]);
            }
            finally { CurtainPerf.Enabled = false; }
        }
    }
}
