/*
 * Builds the curtain pieces entirely in code and keeps them on the hammer only while the server
 * allows them. MakeDefs crosses the three sizes with every fabric in CurtainAssets.Fabrics to make
 * Defs. Once the vanilla prefabs exist, Register turns each def into a prefab: it strips it, sets
 * a persistent ZNetView, adds a solid box collider, a free Piece, the Build geometry and four snap
 * points, then hands it to Jotunn and keeps the Piece in Registered. UpdateGate is polled
 * afterwards and sets each registered piece's m_enabled from the ServerHandshake state, redoing
 * the work only when that state or the force flag changes. Shutdown removes the pieces and clears
 * the flag so Register can run again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace DalraLia
{
    /// <summary>
    /// Curtains on the hammer, in the "Curtains" tab.
    ///
    /// Every mesh, cloth and fabric is built in code when the world loads, so each piece is a small hierarchy made from
    /// <see cref="CurtainAssets"/> -- rail, finials, and <see cref="CurtainCloth"/> layers (sheer under print where the fabric has one) -- with a
    /// <see cref="CurtainControl"/> on the root. Pieces save through their own persistent ZNetView.
    /// </summary>
    internal static class CurtainPieces
    {
        /// <summary>
        /// Hammer tab name, used both in each PieceConfig and when RegisterLate adds a prefab to
        /// the hammer table directly.
        /// </summary>
        public const string Category = "Curtains";

        /// <summary>
        /// The suffix ends each prefab name, as in "renreren_curtain_voile_2x2". Changing it or
        /// a fabric Id renames the piece, and the handshake matches pieces by the stable hash of
        /// that name. Name prefixes keep their trailing space so "Tall " joins the fabric name
        /// directly.
        /// </summary>
        private static readonly (float w, float h, string prefix, string suffix)[] Sizes =
        {
            (2f, 2.2f, "",        "2x2"),
            (2f, 3.2f, "Tall ",   "2x3"),
            (4f, 4.2f, "Grand ",  "4x4"),
        };

        /// <summary>
        /// Piece components of the prefabs Register set up, in Defs order; RegisteredNames and
        /// UpdateGate walk it, and Shutdown empties it.
        /// </summary>
        private static readonly List<Piece> Registered = new List<Piece>();
        private static bool _registered;
        /// <summary>
        /// Register resets this to int.MinValue so the next UpdateGate pass is not skipped as
        /// unchanged.
        /// </summary>
        private static int _lastGateKey = int.MinValue;
        public static bool IsRegistered => _registered;
        /// <summary>
        /// Built once by the static initializer, size by size, so every fabric appears once per
        /// size: with N fabrics there are 3N defs.
        /// </summary>
        public static IReadOnlyList<CurtainDef> Defs { get; } = MakeDefs();

        private static List<CurtainDef> MakeDefs()
        {
            var list = new List<CurtainDef>();
            // For the 2x3 size, {s.w:0} prints 2 and {s.h:0.#} prints 3.2, giving "2 m wide, 3.2 m
            // drop." after the fabric's own description.
            foreach (var s in Sizes)
                foreach (var f in CurtainAssets.Fabrics)
                    list.Add(new CurtainDef
                    {
                        Prefab = "renreren_curtain_" + f.Id + "_" + s.suffix,
                        Name = s.prefix + f.Name,
                        Description = $"{f.Description} {s.w:0} m wide, {s.h:0.#} m drop. Press E to tie back or let down. Place on the floor; snaps to wall edges.",
                        Fabric = f,
                        Width = s.w,
                        Height = s.h,
                    });
            return list;
        }

        // Fabrics of the first release; a server that only answers the ping covers just these.
        private static readonly HashSet<string> FirstReleaseFabrics = new HashSet<string>
            { "black_satin", "white_satin", "white_sheer", "black_over_sheer", "voile" };

        /// <summary>
        /// Decided by fabric Id alone, so every size of a first-release fabric counts as first
        /// release.
        /// </summary>
        public static bool IsFirstRelease(CurtainDef def) => FirstReleaseFabrics.Contains(def.Fabric.Id);

        // The names the server hands to a client that asks for its piece list.
        public static IEnumerable<string> RegisteredNames()
        {
            // Destroyed pieces fail Unity's bool check and are skipped, so this can yield fewer
            // names than Registered holds.
            foreach (var p in Registered)
                if (p) yield return p.gameObject.name;
        }

        // ---------------------------------------------------------------- geometry

        public static void Build(GameObject root, CurtainDef def)
        {
            var f = def.Fabric;
            float w = def.Width, h = def.Height;

            // rail + finials
            var rod = Child(root.transform, "Rod", new Vector3(0f, h + 0.07f, 0f));
            // Geometry lives in the root's local space with the origin at floor centre; the rod is
            // stretched to the width plus 0.15 on each side, so a 2 m curtain gets a 2.3 m rod at
            // height 2.27 with finials at x = ±1.15.
            rod.localScale = new Vector3(w + 0.3f, 1f, 1f);
            Render(rod, CurtainAssets.Rod, CurtainAssets.IronMat, true);
            foreach (float sx in new[] { -(w * 0.5f + 0.15f), w * 0.5f + 0.15f })
            {
                var fin = Child(root.transform, "Finial", new Vector3(sx, h + 0.07f, 0f));
                fin.localScale = Vector3.one * 0.045f;
                Render(fin, CurtainAssets.Finial, CurtainAssets.BrassMat, true);
            }

            // Reuses an existing CurtainControl rather than adding a second one.
            var control = root.GetComponent<CurtainControl>();
            if (!control) control = root.AddComponent<CurtainControl>();
            control.DisplayName = def.Name;
            // The control's default size is the def's size; resizing later starts from these
            // values.
            control.Tieable = true;
            control.DefaultWidth = w;
            control.DefaultHeight = h;

            // The under layer is built before the front layer and gets no ties, so only the front
            // layer is tied back.
            if (f.Under != null)
                Layer(root, control, f.Under, def, -0.1f, tieable: false);   // the see-through plain behind (sheer under print)
            Layer(root, control, f, def, 0f, tieable: true);
        }

        private static void Layer(GameObject root, CurtainControl control, Fabric f, CurtainDef def, float z, bool tieable)
        {
            // Each layer is lifted 0.02 off the floor and named after its fabric Id.
            var t = Child(root.transform, "Layer_" + f.Id, new Vector3(0f, 0.02f, z));
            var cloth = t.gameObject.AddComponent<CurtainCloth>();
            cloth.Control = control;
            cloth.Width = def.Width;
            cloth.Height = def.Height;
            cloth.Tieable = tieable;
            cloth.FoldsPerMeter = f.FoldsPerMeter;
            // Depth grows with the drop: InverseLerp maps 2.2 m to 0 and 4.2 m to 1, clamped, so
            // the 2.2 m drop keeps the fabric's depth, the 3.2 m drop gets 1.175 times it and the
            // 4.2 m drop 1.35 times.
            cloth.Depth = f.Depth * Mathf.Lerp(1f, 1.35f, Mathf.InverseLerp(2.2f, 4.2f, def.Height));
            cloth.Seed = f.Seed;
            cloth.Material = f.Material;
            cloth.Sheer = f.Sheer;

            // Ties are made only for the tieable layer and handed to the cloth as its left and
            // right tie.
            if (tieable) { cloth.TieL = Tie(t, "TieL", f); cloth.TieR = Tie(t, "TieR", f); }
        }

        private static Transform Tie(Transform layer, string name, Fabric f)
        {
            // The tie root sits at the layer origin; its band uses the fabric's sash material and
            // casts shadows, unlike the bow parts below.
            var tie = Child(layer, name, Vector3.zero);
            Render(Child(tie, "Band", Vector3.zero), CurtainAssets.Band, CurtainAssets.SashFor(f), true);

            if (f.RibbonBow)
            {
                // Two identical bows, the front at z +0.1 and the back at z -0.1 turned 180
                // degrees about y, so a bow shows from either side.
                foreach (float sgn in new[] { 1f, -1f })
                {
                    var bow = Child(tie, sgn > 0 ? "BowFront" : "BowBack", new Vector3(0f, 0f, sgn * 0.1f));
                    bow.localRotation = Quaternion.Euler(0f, sgn > 0 ? 0f : 180f, 0f);
                    foreach (float lx in new[] { -0.075f, 0.075f })
                    {
                        var loop = Child(bow, "Loop", new Vector3(lx, 0.015f, 0f));
                        // The two loops tilt mirror-wise, -15 degrees on the right and +15 on the
                        // left.
                        loop.localRotation = Quaternion.Euler(90f, 0f, lx > 0 ? -15f : 15f);
                        loop.localScale = new Vector3(0.07f, 0.12f, 0.04f);
                        Render(loop, CurtainAssets.Loop, CurtainAssets.RibbonMat, false);
                    }
                    var knot = Child(bow, "Knot", Vector3.zero);
                    knot.localScale = new Vector3(0.028f, 0.024f, 0.02f);
                    Render(knot, CurtainAssets.Finial, CurtainAssets.RibbonMat, false);

                    // Two tails of unequal length, 0.55 and 0.45, hang just either side of the
                    // knot at 8 and -7 degrees.
                    foreach (var (tx, len, tz) in new[] { (-0.012f, 0.55f, 8f), (0.012f, 0.45f, -7f) })
                    {
                        var tail = Child(bow, "Tail", new Vector3(tx, -0.01f, 0.004f));
                        tail.localRotation = Quaternion.Euler(0f, 0f, tz);
                        tail.localScale = new Vector3(0.045f, len, 1f);
                        Render(tail, CurtainAssets.Tail, CurtainAssets.RibbonMat, false);
                    }
                }
            }

            // Ties start inactive; only the returned transform keeps a handle on them.
            tie.gameObject.SetActive(false);
            return tie;
        }

        private static Transform Child(Transform parent, string name, Vector3 pos)
        {
            // Children take the parent's layer, so geometry built under a prefab ends up on the
            // layer Register set on its root.
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            // Passing false keeps the local position set next instead of converting it from world
            // space.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            return go.transform;
        }

        private static void Render(Transform t, Mesh mesh, Material mat, bool shadows)
        {
            // Shared mesh and material assets are assigned, so every piece draws from the same
            // CurtainAssets objects.
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = t.gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
        }

        // ---------------------------------------------------------------- pieces

        public static void Register(ManualLogSource log)
        {
            // Runs at most once until Shutdown clears the flag; CurtainAssets must be built first
            // because Build reads its meshes and materials.
            if (_registered) return;
            CurtainAssets.Build(log);

            // Prefers the non-solid piece layer and falls back to the plain piece layer when the
            // game has none by that name.
            int layer = LayerMask.NameToLayer("piece_nonsolid");
            if (layer < 0) layer = LayerMask.NameToLayer("piece");
            // The vanilla hanging cloth door only lends its place effect; if it is missing, the
            // pieces place without one.
            var template = PrefabManager.Instance.GetPrefab("piece_cloth_hanging_door");
            var templatePiece = template ? template.GetComponent<Piece>() : null;

            foreach (var def in Defs)
            {
                // An existing prefab of the same name is reused and stripped, so a second Register
                // after Shutdown rebuilds it instead of duplicating children and components.
                var prefab = PrefabManager.Instance.GetPrefab(def.Prefab);
                if (!prefab) prefab = PrefabManager.Instance.CreateEmptyPrefab(def.Prefab, true);
                Strip(prefab);
                prefab.layer = layer;
                // Persistent makes placed curtains save with the world through their own view.
                var znv = prefab.GetComponent<ZNetView>();
                znv.m_persistent = true;
                znv.m_distant = true;

                var col = prefab.GetComponent<BoxCollider>();
                if (!col) col = prefab.AddComponent<BoxCollider>();
                // For a 2x2 piece the box is 2 wide, 2.3 tall and centred at y 1.15, reaching from
                // the floor to 2.3, just above the rail at 2.27, and 0.25 deep.
                col.center = new Vector3(0f, def.Height * 0.5f + 0.05f, 0f);
                col.size = new Vector3(def.Width, def.Height + 0.1f, 0.25f);
                col.isTrigger = false;

                var piece = prefab.GetComponent<Piece>();
                if (!piece) piece = prefab.AddComponent<Piece>();
                // Not a ground piece, removable, and not chosen as an enemy target.
                piece.m_groundPiece = false;
                piece.m_canBeRemoved = true;
                piece.m_randomTarget = false;
                piece.m_primaryTarget = false;
                // Costs nothing: an empty resource list here, matched by the empty Requirements in
                // the config.
                piece.m_resources = Array.Empty<Piece.Requirement>();
                if (templatePiece) piece.m_placeEffect = templatePiece.m_placeEffect;

                Build(prefab, def);
                AddSnapPoints(prefab, def);

                var cfg = new PieceConfig
                {
                    Name = def.Name,
                    Description = def.Description,
                    PieceTable = "Hammer",
                    Category = Category,
                    Icon = def.Fabric.Icon,
                    Requirements = Array.Empty<RequirementConfig>(),
                };
                PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, cfg));
                RegisterLate(prefab);
                Registered.Add(piece);
            }

            _registered = true;
            // Forces the next UpdateGate pass to gate the new pieces even if the handshake state
            // has not changed.
            _lastGateKey = int.MinValue;
            log.LogInfo($"Curtains: {Registered.Count} pieces on the hammer ({Category} tab). Collider layer {LayerMask.LayerToName(layer)} trigger=False.");
        }

        // Four snap points: both bottom corners and both rail ends. Dropped again if the "snappoint" tag is missing.
        private static void AddSnapPoints(GameObject prefab, CurtainDef def)
        {
            float w = def.Width, h = def.Height;
            // The top points sit at the rail height Build uses, so a 2x2 piece snaps at x = ±1 on
            // the floor and at 2.27.
            foreach (var p in new[]
            {
                new Vector3(-0.5f * w, 0f, 0f), new Vector3(0.5f * w, 0f, 0f),
                new Vector3(-0.5f * w, h + 0.07f, 0f), new Vector3(0.5f * w, h + 0.07f, 0f),
            })
            {
                var sp = new GameObject("_snappoint");
                sp.transform.SetParent(prefab.transform, false);
                sp.transform.localPosition = p;
                try { sp.tag = "snappoint"; }
                catch (UnityException) { UnityEngine.Object.DestroyImmediate(sp); }
            }
        }

        // When the scene is already up, register the prefab and its hammer entry directly.
        private static void RegisterLate(GameObject prefab)
        {
            // Does nothing until both the scene and ObjectDB exist.
            if (!ZNetScene.instance || !ObjectDB.instance) return;
            // Both checks keep the prefab from being added twice when the scene already knows it.
            if (!ZNetScene.instance.GetPrefab(prefab.name))
                PrefabManager.Instance.RegisterToZNetScene(prefab);
            var hammer = PieceManager.Instance.GetPieceTable("Hammer");
            if (hammer && !hammer.m_pieces.Contains(prefab))
                PieceManager.Instance.RegisterPieceInPieceTable(prefab, "Hammer", Category);
        }

        private static void Strip(GameObject prefab)
        {
            // Children are destroyed from last to first so indices stay valid while the list
            // shrinks, and immediately so they are gone before Build adds new ones.
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
            // Only the four component kinds Register reconfigures survive; everything else,
            // including CurtainControl, is re-added by Build.
            foreach (var c in prefab.GetComponents<Component>())
                if (!(c is Transform || c is ZNetView || c is Piece || c is BoxCollider))
                    UnityEngine.Object.DestroyImmediate(c);
        }

        // ---------------------------------------------------------------- gating

        // A piece is enabled when forced on, or when the server allows it: a server without the mod deletes placed pieces, and a server
        // that only answers the ping covers just the first-release fabrics.
        public static void UpdateGate(bool forceAll, ManualLogSource log)
        {
            // Packs the handshake counter and the force flag into one key, e.g. State 3 gives 6
            // with force off and 7 with force on, so a change in either reruns the pass.
            int key = ServerHandshake.State * 2 + (forceAll ? 1 : 0);
            // With no registered pieces the key is not recorded, so the first pass after Register
            // still runs.
            if (_lastGateKey == key || Registered.Count == 0) return;
            _lastGateKey = key;

            int on = 0;
            foreach (var p in Registered)
            {
                if (!p) continue;
                // Finds the def by prefab name to learn whether its fabric is first-release; a
                // name with no def counts as not first-release.
                var def = Defs.FirstOrDefault(d => d.Prefab == p.gameObject.name);
                bool enabled = forceAll || ServerHandshake.Allows(p.gameObject.name, def != null && IsFirstRelease(def));
                p.m_enabled = enabled;
                if (enabled) on++;
            }

            // Calls the game's non-public UpdateAvailablePiecesList by reflection so the hammer's
            // list reflects the change at once; if the method is not found, the call is skipped.
            if (Player.m_localPlayer)
                AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList")?.Invoke(Player.m_localPlayer, null);

            // Logs only while a ZNet instance exists, with one message each for all, some and no
            // pieces enabled.
            if (ZNet.instance)
                log.LogInfo(on == Registered.Count
                    ? "Curtains: all pieces enabled (the server runs this version of DalraLia, or you are the server)."
                    : on > 0
                        ? $"Curtains: {on} of {Registered.Count} pieces enabled - the server runs an older DalraLia, so the newer fabrics stay hidden (it would delete them)."
                        : "Curtains: pieces hidden - the server has not confirmed it runs DalraLia (a server without it deletes placed pieces).");
        }

        public static void Shutdown(ManualLogSource log)
        {
            // Nothing to remove once Jotunn's PieceManager is gone.
            if (PieceManager.Instance == null) return;
            // Each removal is tried on its own, so one failure, logged at debug level, does not
            // stop the rest.
            foreach (var d in Defs)
                try { PieceManager.Instance.RemovePiece(d.Prefab); }
                catch (Exception e) { log.LogDebug($"Curtains: RemovePiece {d.Prefab}: {e.Message}"); }
            Registered.Clear();
            // Clearing the flag lets Register run again when the vanilla prefabs next become
            // available.
            _registered = false;
        }
    }
}
