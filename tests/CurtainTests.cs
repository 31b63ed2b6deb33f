/*
 * These tests place curtain pieces in a test world and drive them through the host's console
 * commands: hover, use and key presses. Engine.Run advances time between steps. They check the
 * hover text, the 1.1 s tie-back animation, resizing in 0.25 m steps with its limits and refusals,
 * and the rod, finials, collider and cloth that follow the size. The curtain's size lives in the
 * ZDO under renreren_curtain_w and renreren_curtain_h, so tests also write those keys directly to
 * act as another peer. Static settings such as SystemInfo.graphicsDeviceType are restored in
 * finally blocks because the "Engine" collection shares them across tests.
 */
using System;
using System.Linq;
using DalraLia;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("Engine")]
    public class CurtainTests
    {
        /// <summary>
        /// Exactly one layer must be tieable: Single throws if a piece has none or several.
        /// </summary>
        static CurtainCloth Front(CurtainControl c) => c.GetComponentsInChildren<CurtainCloth>().Single(l => l.Tieable);
        static Vector3[] Pose(CurtainCloth layer) => layer.GetComponent<SkinnedMeshRenderer>().sharedMesh.vertices;
        static string Do(string command) => World.Output(() => World.Host.Execute(command));
        /// <summary>
        /// Vector3 == treats a squared distance below 1e-10 as equal, so small float error in
        /// derived positions still passes. The message prints both vectors to two decimals.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual) => Assert.True(expected == actual, $"{expected} != {actual}");

        [Fact]
        public void Hover_shows_the_name_the_use_key_action_and_the_size()
        {
            World.Place("renreren_curtain_black_satin_2x2");
            Assert.Equal("Black Satin Drapes\n[<color=yellow><b>E</b></color>] Tie back\n[<color=yellow><b>[ ]</b></color>] width  "
                         + "[<color=yellow><b>Shift + [ ]</b></color>] height  (2 × 2.2 m)\n", Do("hover"));
            Do("use");
            Assert.Contains("] Let down\n", Do("hover"));
        }

        [Fact]
        public void Use_ties_the_curtain_back_over_1_1_seconds_and_again_lets_it_down()
        {
            var curtain = World.Place("renreren_curtain_black_satin_2x2");
            var layer = Front(curtain);
            var open = Pose(layer);
            Do("use");
            Assert.True(curtain.Tied);
            // Tying takes 1.1 s. At 0.5 s the tie scale is partway, and just under 1.1 s it is
            // still below 1. The extra two thirtieths of a second carry the run past the end,
            // where the scale is exactly 1.
            Engine.Run(0.5f);
            Assert.True(layer.TieL.gameObject.activeSelf && layer.TieR.gameObject.activeSelf);
            Assert.InRange(layer.TieL.localScale.x, 0.61f, 0.99f);
            Engine.Run(0.6f - 1f / 30f);
            Assert.InRange(layer.TieL.localScale.x, 0.61f, 0.999f);
            Engine.Run(2f / 30f);
            Assert.Equal(1f, layer.TieL.localScale.x, 5);
            var tied = Pose(layer);
            Assert.NotEqual(open, tied);
            // Once the tie-back has finished, half a second more must leave the mesh unchanged.
            Engine.Run(0.5f);
            Assert.Equal(tied, Pose(layer));

            Do("use");
            Assert.False(curtain.Tied);
            // Letting down also takes 1.1 s. Afterwards the ties are hidden and the mesh returns
            // exactly to the open pose.
            Engine.Run(1.1f + 1f / 30f);
            Assert.False(layer.TieL.gameObject.activeSelf || layer.TieR.gameObject.activeSelf);
            Assert.Equal(open, Pose(layer));
        }

        [Fact]
        public void Resize_keys_step_width_and_with_shift_height_and_the_rail_collider_and_cloth_follow()
        {
            var curtain = World.Place("renreren_curtain_white_satin_2x2");
            // A bracket alone steps the width by 0.25 m (2 → 2.25), and with Shift it steps the
            // height (2.25 → 2.5).
            Assert.Contains("[Message] White Satin Drapes: 2.25 m wide × 2.25 m tall\n", Do("key RightBracket"));
            Do("key RightBracket shift");
            Assert.Equal((2.25f, 2.5f), (curtain.Width, curtain.Height));
            // The rod is 0.3 m wider than the cloth (2.25 + 0.3 = 2.55), so the finials sit at
            // ±1.275. Their height 2.57 is 0.07 above the 2.5 m height, and the collider is 0.1
            // taller than the cloth.
            Near(new Vector3(2.55f, 1f, 1f), curtain.transform.Find("Rod").localScale);
            var finials = curtain.GetComponentsInChildren<Transform>().Where(t => t.name == "Finial").ToArray();
            Near(new Vector3(-1.275f, 2.57f, 0f), finials[0].localPosition);
            Near(new Vector3(1.275f, 2.57f, 0f), finials[1].localPosition);
            Near(new Vector3(2.25f, 2.6f, 0.25f), curtain.GetComponent<BoxCollider>().size);
            var layer = Front(curtain);
            Assert.Equal((2.25f, 2.5f), (layer.Width, layer.Height));
            Assert.Equal(2.5f, Pose(layer).Max(v => v.y), 4);

            // An off-grid width of 2.375 steps up to 2.5, not to 2.625, so a step snaps to the
            // next multiple of 0.25 rather than adding 0.25.
            curtain.GetComponent<ZNetView>().GetZDO().Set("renreren_curtain_w", 2.375f);
            Do("key RightBracket");
            Assert.Equal(2.5f, curtain.Width);
            Do("key LeftBracket shift");
            Assert.Equal(2.25f, curtain.Height);
        }

        [Fact]
        public void Resize_stops_at_half_a_metre_and_at_forty_metres()
        {
            var curtain = World.Place("renreren_curtain_voile_2x2");
            // From 2 m, six steps already reach 0.5 m, so the last two presses must leave the
            // width there.
            for (int i = 0; i < 8; i++) Do("key LeftBracket");
            Assert.Equal(0.5f, curtain.Width);
            var zdo = curtain.GetComponent<ZNetView>().GetZDO();
            zdo.Set("renreren_curtain_w", 40f);
            zdo.Set("renreren_curtain_h", 40f);
            Do("key RightBracket");
            Do("key RightBracket shift");
            Assert.Equal((40f, 40f), (curtain.Width, curtain.Height));
        }

        [Fact]
        public void Resize_is_refused_inside_someone_elses_ward_and_ignored_while_typing()
        {
            var curtain = World.Place("renreren_curtain_red_satin_2x2");
            var ward = new GameObject("guard_stone").AddComponent<PrivateArea>();
            ward.transform.position = curtain.transform.position;
            // A creator id one above the player's makes the ward someone else's. Setting it back
            // to the player's own id lets the same key press through.
            ward.m_creator = World.Player.GetPlayerID() + 1;
            Assert.Contains("[Message] Curtains: this is inside someone else's ward\n", Do("key RightBracket"));
            ward.m_creator = World.Player.GetPlayerID();
            Do("key RightBracket");
            Assert.Equal(2.25f, curtain.Width);
            UnityEngine.Object.DestroyImmediate(ward.gameObject);

            // Each of the five UI states (chat focus, console, text input, menu, inventory) must
            // swallow the key on its own, so the width stays at the 2.25 set above.
            foreach (Action<bool> open in new Action<bool>[]
            {
                o => Chat.instance.m_focused = o, o => global::Console.m_visible = o, o => TextInput.m_visible = o,
                o => Menu.m_visible = o, o => InventoryGui.m_visible = o,
            })
            {
                open(true);
                Do("key RightBracket");
                open(false);
                Assert.Equal(2.25f, curtain.Width);
            }
        }

        [Fact]
        public void A_size_written_by_another_peer_is_picked_up_within_half_a_second()
        {
            var curtain = World.Place("renreren_curtain_blue_satin_2x2");
            curtain.GetComponent<ZNetView>().GetZDO().Set("renreren_curtain_w", 3f);
            Engine.Run(0.5f + 1f / 30f);
            // A width written by another peer reaches the rod (3 + 0.3 = 3.3) and the cloth within
            // half a second plus one frame.
            Near(new Vector3(3.3f, 1f, 1f), curtain.transform.Find("Rod").localScale);
            Assert.Equal(3f, Front(curtain).Width);
        }

        [Fact]
        public void With_physics_on_each_layer_gets_a_cloth_pinned_at_the_rail_with_wind_and_nearby_players_and_a_reset_when_it_blows_up()
        {
            var curtain = World.Place("renreren_curtain_black_over_sheer_2x2");
            var player = World.Player.GetComponent<CapsuleCollider>();
            var layers = curtain.GetComponentsInChildren<CurtainCloth>();
            // The over-sheer piece has two layers, and each gets its own cloth.
            Assert.Equal(2, layers.Length);
            foreach (var layer in layers)
            {
                var cloth = layer.GetComponent<Cloth>();
                Assert.True(layer.Simulating);
                Assert.Contains(player, cloth.capsuleColliders);
                // Sheer layers take more of the global wind (0.6) than opaque ones (0.35).
                Assert.Equal(layer.Sheer ? 0.6f : 0.35f, layer.GetComponent<GlobalWind>().m_multiplier);
                var coefficients = cloth.coefficients;
                var vertices = cloth.vertices;
                // Exactly the vertices above 2 m (the rail row) are pinned with maxDistance 0;
                // every other vertex is free.
                Assert.All(Enumerable.Range(0, vertices.Length), i => Assert.Equal(vertices[i].y > 2f, coefficients[i].maxDistance == 0f));
            }

            var front = Front(curtain);
            var blownUp = front.GetComponent<Cloth>();
            var mesh = front.GetComponent<SkinnedMeshRenderer>().sharedMesh;
            var v = mesh.vertices;
            // A NaN vertex stands for a simulation that has blown up. After 0.6 s the old Cloth
            // compares false, as a destroyed Unity object does, yet the layer is simulating again.
            v[0] = new Vector3(float.NaN, 0f, 0f);
            mesh.vertices = v;
            Engine.Run(0.6f);
            Assert.False(blownUp);
            Assert.True(front.Simulating);
        }

        [Fact]
        public void With_physics_off_or_on_a_headless_device_the_drapes_stay_static()
        {
            World.WithSetting("ClothPhysics = true", "ClothPhysics = false", () =>
            {
                var curtain = World.Place("renreren_curtain_black_over_sheer_2x2");
                Assert.All(curtain.GetComponentsInChildren<CurtainCloth>(), l => Assert.Null(l.GetComponent<Cloth>()));
            });
            // A Null device type counts as headless. It is reset in finally because the setting is
            // static and shared with the other tests.
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
            try
            {
                var curtain = World.Place("renreren_curtain_white_satin_2x2");
                Assert.Null(Front(curtain).GetComponent<Cloth>());
            }
            finally { SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.OpenGLCore; }
        }

        [Fact]
        public void Prepare_gives_the_final_tied_shape_at_once_with_the_back_mesh_filled()
        {
            var curtain = World.Place("renreren_curtain_white_sheer_2x2");
            var layer = Front(curtain);
            var open = Pose(layer);
            Do("use");
            ((IBoothPrepare)layer).Prepare();
            var tied = Pose(layer);
            Assert.NotEqual(open, tied);
            Assert.True(layer.TieL.gameObject.activeSelf);
            Assert.Equal(1f, layer.TieL.localScale.x, 5);
            Assert.Equal(tied, layer.transform.Find("Back").GetComponent<MeshFilter>().sharedMesh.vertices);
            Engine.Run(1.5f);
            Assert.Equal(tied, Pose(layer));
        }
    }
}
