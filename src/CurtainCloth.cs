/*
 * Builds a two-panel curtain from a pair of vertex grids, animates it between an open hang and a
 * tied-back shape, and can hand it to Unity Cloth for simulation. Init generates the grids, fold
 * offsets and meshes. WritePose rewrites the rest pose, the cloth pin distances and the tie
 * placement whenever the eased tie value changes. Update eases toward the Control's tied state and
 * rebuilds the Cloth after each tie change. It also retries coefficient setup until the solver
 * exposes its vertices, and every half second refreshes player colliders and checks for a diverged
 * simulation. LateUpdate mirrors the front surface onto a separate back mesh when the material is
 * not two-sided.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using DalraLia.Procedural;
using HarmonyLib;
using UnityEngine;

namespace DalraLia
{
public sealed class CurtainCloth : MonoBehaviour, IBoothPrepare
{
    public CurtainControl Control;
    public Transform TieL;
    public Transform TieR;
    public Material Material;

    public float Width = 2f;
    public float Height = 2.2f;
    public bool Tieable = true;
    public float TieV = 0.58f;
    public float TieWidth = 0.36f;
    /// <summary>
    /// The fold count across a panel is this value times the panel width, e.g. 4.2 × 1.04 m ≈ 4.4
    /// folds.
    /// </summary>
    public float FoldsPerMeter = 4.2f;
    public float Depth = 0.075f;
    public float Flare = 0.2f;
    /// <summary>
    /// Each panel spans half the width plus this overlap, so the two panels cross past the center.
    /// </summary>
    public float Overlap = 0.04f;
    public int Seed = 1;

    /// <summary>
    /// _tv is the tie height as a fraction from the top (0 is the rod, 1 the hem), and _tw is the
    /// gathered width as a fraction of the open panel width. ComputeTie sets both from the size.
    /// </summary>
    float _tv = 0.58f;
    float _tw = 0.36f;

    /// <summary>
    /// Aims the gathered width at 0.30 m plus 8 cm per meter of panel, and puts the tie panelH
    /// above the hem, which is 42% of the height clamped to 0.9–1.6 m. With Width 2, Overlap 0.04
    /// and Height 2.2: panelW 1.04, want 0.383, _tw 0.368, panelH 0.924, _tv 0.58.
    /// </summary>
    void ComputeTie()
    {
        float panelW = PanelWidth;
        float want = Mathf.Clamp(0.30f + 0.080f * panelW, 0.30f, 0.70f);
        _tw = Mathf.Clamp(want / panelW, 0.08f, 0.60f);
        float panelH = Mathf.Clamp(Height * 0.42f, 0.9f, 1.6f);
        _tv = Mathf.Clamp(1f - panelH / Height, 0.30f, 0.85f);
    }
    public bool Sheer;

    SkinnedMeshRenderer _smr;
    Cloth _cloth;
    /// <summary>
    /// _pose is the front mesh, shared by the SkinnedMeshRenderer and the Cloth. _back is a
    /// reverse-wound copy for single-sided materials and is null when the shader is two-sided.
    /// </summary>
    Mesh _pose, _back;
    MeshFilter _backFilter;
    Vector3[] _poseVerts, _backVerts, _backNormals;
    /// <summary>
    /// Holds each vertex's fold offset from FoldShape. WritePoseVerts multiplies it by the row's
    /// fold amplitude to get z.
    /// </summary>
    float[] _shape;
    int _segU, _segV;
    /// <summary>
    /// Reflected handle to Character's capsule collider, so nearby players can push the cloth.
    /// </summary>
    static readonly FieldInfo CharacterCollider = AccessTools.Field(typeof(Character), "m_collider");

    /// <summary>
    /// -1 forces the next Update to call WritePose even if the eased tie is unchanged.
    /// </summary>
    float _appliedTie = -1f;
    float _tie;                     // 0 = open hang, 1 = tied back
    float _lastTarget = -1f;
    /// <summary>
    /// _clothPending waits for the tie animation to finish before the Cloth is rebuilt.
    /// _coeffPending waits for the Cloth to report coefficients, with the attempts counted in
    /// _coeffTries. _weldWarned limits the weld message to one log line.
    /// </summary>
    bool _clothPending, _coeffPending, _weldWarned;
    int _coeffTries;
    bool _ready;
    float _nextColliders;
    /// <summary>
    /// Whether Cloth.vertices are in local space. It stays null until CopyBack compares them with
    /// the rest pose, and is cleared whenever the Cloth is destroyed.
    /// </summary>
    bool? _clothIsLocal;

    /// <summary>
    /// Vertices in one panel; panel 1 starts at this index. With 15 × 13 segments this is 16 × 14 =
    /// 224.
    /// </summary>
    int PerPanel => (_segU + 1) * (_segV + 1);
    float PanelWidth => Width * 0.5f + Overlap;

    public void Resize(float w, float h)
    {
        // A resize to the current built size is a no-op. Any other size tears down and rebuilds
        // the meshes and cloth.
        if (_ready && Mathf.Approximately(w, Width) && Mathf.Approximately(h, Height)) return;
        Width = w;
        Height = h;
        Teardown();
        Init();
    }

    void Start() => Init();

    public void Prepare()
    {
        // Snaps straight to the final open or tied shape without easing, and forces the back mesh
        // to match that pose.
        Init();
        _tie = Control && Control.Tied && Tieable ? 1f : 0f;
        WritePose(_tie);
        CopyBack(true);
    }

    public bool Simulating => _cloth && _cloth.enabled;
    public int VertexCount => _poseVerts != null ? _poseVerts.Length : 0;

    void Update()
    {
        long t0 = CurtainPerf.Begin();
        try { UpdateInner(); } finally { CurtainPerf.End(t0); }
    }

    void UpdateInner()
    {
        if (!_ready) return;
        // Tied only counts when Tieable is set; with no Control the target is open.
        float target = Control && Control.Tied && Tieable ? 1f : 0f;

        if (!Mathf.Approximately(target, _lastTarget))
        {
            _lastTarget = target;
            // A tie change destroys the Cloth at once, so the pose animates without simulation.
            if (_cloth)
            {
                DropCloth();
                _clothPending = true;                    // relax, then constrain - never stretch
            }
        }
        // _tie moves linearly at 1/1.1 per second, so a full change takes 1.1 s; SmoothStep eases
        // the ends.
        _tie = Mathf.MoveTowards(_tie, target, Time.deltaTime / 1.1f);
        float eased = Mathf.SmoothStep(0f, 1f, _tie);
        if (!Mathf.Approximately(eased, _appliedTie)) WritePose(eased);

        if (_clothPending && Mathf.Approximately(_tie, target))
        {
            _clothPending = false;
            TrySetupCloth();
        }

        // The Cloth stays disabled until its coefficients can be written. This retries once per
        // frame and gives up after 120 failed tries.
        if (_cloth && _coeffPending)
        {
            if (ApplyCoefficients(eased))
            {
                _cloth.enabled = true;
                _coeffPending = false;
            }
            else if (++_coeffTries > 120)
            {
                Debug.LogWarning("[DalraLia] Cloth never reported its vertices; leaving this curtain static.");
                _coeffPending = false;
                DropCloth();
            }
        }

        // Colliders and the blow-up check run every 0.5 s instead of every frame.
        if (_cloth && Time.time >= _nextColliders)
        {
            _nextColliders = Time.time + 0.5f;
            UpdateColliders();
            if (ClothBlewUp())
            {
                DropCloth();
                TrySetupCloth();
            }
        }
    }

    /// NaN, or a vertex that ran off into space.
    bool ClothBlewUp()
    {
        // Samples about eight vertices (stride Length/8; 448 vertices gives indices 0, 56, …,
        // 392). The distance test only applies once CopyBack has settled the coordinate space. The
        // limit is Width + Height + 3, which is 7.2 with the defaults.
        if (!_cloth || !_cloth.enabled) return false;
        Vector3[] v = _cloth.vertices;
        if (v == null || v.Length == 0) return false;
        float limit = Width + Height + 3f;
        for (int i = 0; i < v.Length; i += Mathf.Max(1, v.Length / 8))
        {
            Vector3 p = v[i];
            if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z) ||
                float.IsInfinity(p.x) || float.IsInfinity(p.y) || float.IsInfinity(p.z)) return true;
            Vector3 lp = _clothIsLocal == false ? transform.InverseTransformPoint(p) : p;
            if (_clothIsLocal != null && lp.magnitude > limit) return true;
        }
        return false;
    }

    void LateUpdate()
    {
        if (!_ready) return;
        long t0 = CurtainPerf.Begin();
        // Skipped when the curtain is not built yet.
        CopyBack(false);
        CurtainPerf.End(t0);
    }

    // ---- setup ------------------------------------------------------------------

    void Init()
    {
        // Without a Material nothing is built, and a later Init call builds the curtain once one
        // is set.
        if (_ready || !Material) return;

        ComputeTie();
        float panelW = PanelWidth;
        // Resolution is about 14 columns and 6 rows per meter, clamped. Width 2 and Height 2.2
        // give 15 × 13 segments.
        _segU = Mathf.Clamp(Mathf.RoundToInt(panelW * 14f), 10, 36);
        _segV = Mathf.Clamp(Mathf.RoundToInt(Height * 6f), 10, 32);
        int per = PerPanel;
        float folds = FoldsPerMeter * panelW;

        // Both panels share one vertex array: panel 0 first, then panel 1 from index per.
        _shape = new float[per * 2];
        _poseVerts = new Vector3[per * 2];
        _backVerts = new Vector3[per * 2];
        _backNormals = new Vector3[per * 2];
        var uvs = new Vector2[per * 2];
        var front = new List<int>();
        var back = new List<int>();

        for (int panel = 0; panel < 2; panel++)
        {
            for (int j = 0; j <= _segV; j++)
            {
                float v = (float)j / _segV;
                for (int i = 0; i <= _segU; i++)
                {
                    float u = (float)i / _segU;
                    int idx = panel * per + j * (_segU + 1) + i;
                    // The seed differs per panel so the two panels fold differently.
                    _shape[idx] = DrapeRender.FoldShape(folds, Seed + panel, u, v);
                    // UVs are meters divided by the fabric tile sizes, so the texture scale stays
                    // constant across curtain sizes. V grows from the hem upward.
                    uvs[idx] = new Vector2(u * panelW / CurtainAssets.FabricTileMeters, Height * (1f - v) / CurtainAssets.TextureDropMeters);
                }
            }
            for (int j = 0; j < _segV; j++)
            {
                for (int i = 0; i < _segU; i++)
                {
                    int a = panel * per + j * (_segU + 1) + i;
                    int b = a + 1, c = a + (_segU + 1), d = c + 1;
                    // Panel 1 is mirrored in x, so its winding is swapped to keep its front faces
                    // pointing the same way. The back list always takes the opposite winding of
                    // the front.
                    if (panel == 0)
                    {
                        front.AddRange(new[] { a, c, b, b, c, d });
                        back.AddRange(new[] { a, b, c, b, d, c });
                    }
                    else
                    {
                        front.AddRange(new[] { a, b, c, b, d, c });
                        back.AddRange(new[] { a, c, b, b, c, d });
                    }
                }
            }
        }

        // Starts in the current tie state, so a curtain that spawns tied does not animate.
        _tie = Control && Control.Tied && Tieable ? 1f : 0f;
        WritePoseVerts(Mathf.SmoothStep(0f, 1f, _tie));
        // Fixed, oversized bounds cover the cloth's swing, so culling does not depend on simulated
        // positions.
        var bounds = new Bounds(new Vector3(0f, Height * 0.5f, 0f), new Vector3(Width + 1.5f, Height + 1.5f, 2.5f));

        _pose = new Mesh { name = "renreren_curtain_pose" };
        _pose.MarkDynamic();
        _pose.vertices = _poseVerts;
        _pose.uv = uvs;
        _pose.SetTriangles(front, 0);
        _pose.RecalculateNormals();
        _pose.bounds = bounds;

        _back = new Mesh { name = "renreren_curtain_back" };
        _back.MarkDynamic();
        _back.vertices = _poseVerts;
        _back.uv = uvs;
        _back.SetTriangles(back, 0);
        _back.RecalculateNormals();
        _back.bounds = bounds;

        _smr = gameObject.GetComponent<SkinnedMeshRenderer>();
        if (!_smr) _smr = gameObject.AddComponent<SkinnedMeshRenderer>();
        _smr.sharedMesh = _pose;
        _smr.sharedMaterial = Material;
        _smr.localBounds = bounds;
        _smr.updateWhenOffscreen = false;
        _smr.shadowCastingMode = Sheer
            ? UnityEngine.Rendering.ShadowCastingMode.Off
            : UnityEngine.Rendering.ShadowCastingMode.On;

        Transform backChild = transform.Find("Back");
        // A shader whose name contains TwoSided renders both faces from the front mesh, so the
        // back child and back mesh are destroyed. Otherwise a Back child is created or reused,
        // with the same material and no shadows.
        bool twoSided = Material.shader && Material.shader.name.Contains("TwoSided");
        if (twoSided)
        {
            if (backChild) Destroy(backChild.gameObject);
            Destroy(_back);
            _back = null;
        }
        else
        {
            if (!backChild)
            {
                var child = new GameObject("Back") { layer = gameObject.layer };
                backChild = child.transform;
                backChild.SetParent(transform, false);
            }
            _backFilter = backChild.GetComponent<MeshFilter>();
            if (!_backFilter) _backFilter = backChild.gameObject.AddComponent<MeshFilter>();
            var backRend = backChild.GetComponent<MeshRenderer>();
            if (!backRend) backRend = backChild.gameObject.AddComponent<MeshRenderer>();
            backRend.sharedMaterial = Material;
            backRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _backFilter.sharedMesh = _back;
        }

        // Matching _lastTarget to the starting state keeps the first Update from seeing a tie
        // change and dropping the new Cloth.
        _lastTarget = _tie;
        TrySetupCloth();

        // Resetting _appliedTie makes the first Update call WritePose, which also pushes
        // coefficients to the new Cloth.
        _appliedTie = -1f;
        _ready = true;
        PlaceTies(Mathf.SmoothStep(0f, 1f, _tie));
    }

    void TrySetupCloth()
    {
        // Cloth is skipped when it is disabled in config or when running headless. If setup
        // throws, the curtain stays a static pose mesh.
        if (!CurtainsConfig.ClothPhysics || CurtainAssets.Headless) return;
        try { SetupCloth(); }
        catch (Exception e)
        {
            Debug.LogWarning("[DalraLia] Cloth setup failed, curtains stay static: " + e.Message);
            DropCloth();
        }
    }

    /// <summary>
    /// Uses DestroyImmediate so SetupCloth can add a fresh Cloth in the same frame without
    /// GetComponent returning the dying one. Clearing _clothIsLocal makes CopyBack detect the
    /// vertex space again for the next Cloth.
    /// </summary>
    void DropCloth()
    {
        var gw = GetComponent<GlobalWind>();
        if (gw) DestroyImmediate(gw);
        if (_cloth) DestroyImmediate(_cloth);
        _cloth = null;
        _clothIsLocal = null;
    }

    // ---- cloth ------------------------------------------------------------------

    void SetupCloth()
    {
        _cloth = gameObject.GetComponent<Cloth>();
        if (!_cloth) _cloth = gameObject.AddComponent<Cloth>();

        _cloth.useGravity = true;
        _cloth.stretchingStiffness = 0.95f;
        _cloth.bendingStiffness = 0.12f;
        _cloth.damping = 0.4f;
        _cloth.friction = 0.6f;
        _cloth.collisionMassScale = 0.1f;
        _cloth.worldVelocityScale = 0.3f;
        _cloth.worldAccelerationScale = 0.5f;
        _cloth.useTethers = true;
        _cloth.sleepThreshold = 0.03f;
        _cloth.clothSolverFrequency = 90f;

        // The Cloth is enabled only after its pin distances are written, either here or by
        // Update's retry.
        _cloth.enabled = false;
        _coeffPending = true;
        _coeffTries = 0;
        if (ApplyCoefficients(Mathf.SmoothStep(0f, 1f, _tie)))
        {
            _cloth.enabled = true;
            _coeffPending = false;
        }

        var gw = gameObject.GetComponent<GlobalWind>();
        if (!gw) gw = gameObject.AddComponent<GlobalWind>();
        // Wind settings are written to GlobalWind's fields by reflection, and Set skips any field
        // that is not found.
        Set(gw, "m_multiplier", Sheer ? 0.6f : 0.35f);
        Set(gw, "m_checkPlayerShelter", true);
        Set(gw, "m_clothRandomAccelerationFactor", 0.5f);
        Set(gw, "m_smoothUpdate", true);

        UpdateColliders();
    }

    static void Set(object target, string field, object value)
    {
        var f = AccessTools.Field(target.GetType(), field);
        if (f != null) f.SetValue(target, value);
    }

    /// <summary>
    /// Returns how far a row may move from its pose. Rows with v ≤ 1.5/_segV (j = 0 and 1 with 13
    /// rows) are fixed, and the limit grows to 1.03 at the hem. When tied it blends toward 0.01 at
    /// the tie height, rising 1.4 per unit of v away from it.
    /// </summary>
    float MaxDistanceAt(float v, float tie)
    {
        float open = v <= 1.5f / _segV ? 0f : 0.08f + 0.95f * Mathf.Pow(v, 1.1f);   // hem hangs free
        if (Tieable && tie > 0f)
        {
            float draped = Mathf.Min(open, 0.01f + 1.4f * Mathf.Abs(v - _tv));
            open = Mathf.Lerp(open, draped, tie);
        }
        return open;
    }

    /// <summary>
    /// Returns false while the Cloth has not yet reported coefficients or vertices. It returns true
    /// once the distances are written, or when there is no Cloth at all.
    /// </summary>
    bool ApplyCoefficients(float tie)
    {
        if (!_cloth) return true;
        var coeff = _cloth.coefficients;
        if (coeff == null || coeff.Length == 0) return false;
        if (coeff.Length == _poseVerts.Length)
        {
            int count = PerPanel;
            for (int panel = 0; panel < 2; panel++)
                for (int j = 0; j <= _segV; j++)
                {
                    float dist = MaxDistanceAt((float)j / _segV, tie);
                    for (int i = 0; i <= _segU; i++)
                    {
                        int k = panel * count + j * (_segU + 1) + i;
                        coeff[k].maxDistance = dist;
                        coeff[k].collisionSphereDistance = 0f;
                    }
                }
        }
        else
        {
            // If the Cloth merged coincident vertices, indices no longer match the grid. Each
            // vertex is then pinned by its height, converted back to v = 1 − y/Height.
            Vector3[] cv = _cloth.vertices;
            if (cv == null || cv.Length != coeff.Length) return false;
            if (!_weldWarned)
            {
                _weldWarned = true;
                Debug.Log($"[DalraLia] Cloth welded {_poseVerts.Length} -> {coeff.Length} vertices; pinning by height instead.");
            }
            // The space is guessed from whether the first vertex lies within 2 units of its rest
            // position.
            bool local = (cv[0] - _poseVerts[0]).sqrMagnitude < 4f;
            for (int k = 0; k < coeff.Length; k++)
            {
                float y = local ? cv[k].y : transform.InverseTransformPoint(cv[k]).y;
                coeff[k].maxDistance = MaxDistanceAt(Mathf.Clamp01(1f - y / Height), tie);
                coeff[k].collisionSphereDistance = 0f;
            }
        }
        _cloth.coefficients = coeff;
        return true;
    }

    void UpdateColliders()
    {
        // Only players within half the width plus the height plus 3 m become colliders. The array
        // is replaced on each call, so players who walk away drop out.
        var caps = new List<CapsuleCollider>();
        var players = Player.GetAllPlayers();
        if (players != null)
        {
            foreach (var p in players)
            {
                if (p && Vector3.Distance(p.transform.position, transform.position) < Width * 0.5f + Height + 3f)
                {
                    var col = CharacterCollider?.GetValue(p) as CapsuleCollider;
                    if (col != null && col) caps.Add(col);
                }
            }
        }
        _cloth.capsuleColliders = caps.ToArray();
    }

    // ---- geometry ---------------------------------------------------------------

    void WritePose(float tie)
    {
        WritePoseVerts(tie);
        _pose.vertices = _poseVerts;
        // Normals must be recalculated because both the positions and the fold depth change with
        // tie.
        _pose.RecalculateNormals();
        ApplyCoefficients(tie);
        PlaceTies(tie);
        _appliedTie = tie;
    }

    void WritePoseVerts(float tie)
    {
        int per = PerPanel;
        float panelW = PanelWidth;
        for (int panel = 0; panel < 2; panel++)
        {
            bool fromLeft = panel == 0;
            // Each panel hangs from its own outer edge at ±Width/2, with u = 0 at that edge. For
            // the right panel x decreases as u grows.
            float anchor = fromLeft ? -Width * 0.5f : Width * 0.5f;
            for (int j = 0; j <= _segV; j++)
            {
                float v = (float)j / _segV;
                Span(v, tie, panelW, anchor, fromLeft, out float left, out float extent, out float compress);
                // Folds deepen as a row is gathered narrower; the compression factor is capped at
                // 3.5.
                float amp = DrapeRender.FoldAmp(Depth, v, Mathf.Min(compress, 3.5f));
                // v = 0 is the rod at y = Height, and v = 1 is the hem at y = 0.
                float y = Height * (1f - v);
                for (int i = 0; i <= _segU; i++)
                {
                    float u = (float)i / _segU;
                    int idx = panel * per + j * (_segU + 1) + i;
                    float x = fromLeft ? left + u * extent : left + extent - u * extent;
                    _poseVerts[idx] = new Vector3(x, y, amp * _shape[idx]);
                }
            }
        }
    }

    /// Left edge and extent of a panel at height v for the tied shape.
    void Span(float v, float tie, float panelW, float anchor, bool fromLeft, out float left, out float extent, out float compress)
    {
        // gather is the tie pinch at this row, scaled by the tie amount. Where gather reaches 1
        // the row narrows to _tw of the panel width. The flare widens rows from v = 0.72 down to
        // the hem by min(Flare·panelW, 0.25) m, which is 0.208 m (20%) for a 1.04 m panel.
        float gather = Tieable ? DrapeRender.Pinch(_tv, v) * tie : 0f;
        float width = (1f - (1f - _tw) * gather) * (1f + Mathf.Min(Flare * panelW, 0.25f) / panelW * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.72f, 1f, v)));
        extent = panelW * width;
        // lift pulls the outer edge inward as the panel gathers, by at most 12% of the panel width
        // or 25 cm.
        float lift = Mathf.Min(panelW * 0.12f, 0.25f) * gather;
        left = fromLeft ? anchor + lift : anchor - lift - extent;
        // Inverse of the width factor, floored at 0.05 so it stays finite.
        compress = 1f / Mathf.Max(0.05f, width);
    }

    void PlaceTies(float tie)
    {
        float panelW = PanelWidth;
        for (int side = 0; side < 2; side++)
        {
            Transform tieT = side == 0 ? TieL : TieR;
            if (!tieT) continue;

            // Ties are hidden at tie 0.02 or below. Above that they are centered on the gathered
            // span at the tie height and grow from 60% to full size as tie goes to 1.
            bool shown = tie > 0.02f;
            if (tieT.gameObject.activeSelf != shown) tieT.gameObject.SetActive(shown);
            if (!shown) continue;

            bool fromLeft = side == 0;
            Span(_tv, tie, panelW, fromLeft ? -Width * 0.5f : Width * 0.5f, fromLeft,
                out float left, out float extent, out float compress);
            tieT.localPosition = new Vector3(left + extent * 0.5f, Height * (1f - _tv), 0f);

            var band = tieT.Find("Band");
            if (band) band.localScale = new Vector3(extent * 0.52f, 0.25f,
                DrapeRender.FoldAmp(Depth, _tv, Mathf.Min(compress, 3.5f)) + 0.03f);

            tieT.localScale = Vector3.one * Mathf.Lerp(0.6f, 1f, tie);
        }
    }

    /// Copies the simulated surface onto the back-facing mesh.
    void CopyBack(bool forcePose)
    {
        // There is nothing to copy when the shader is two-sided. Frames where the front renderer
        // is off-screen are skipped unless the pose is forced.
        if (!_back) return;
        if (!forcePose && _smr && !_smr.isVisible) return;

        Vector3[] v = null, n = null;
        if (!forcePose && _cloth && _cloth.enabled)
        {
            Vector3[] cv = _cloth.vertices;
            // Cloth vertices are used only when their count matches the grid; a welded Cloth falls
            // back to copying the pose.
            if (cv != null && cv.Length == _poseVerts.Length)
            {
                if (_clothIsLocal == null)
                {
                    // First simulated frame: work out whether the array is local-space or
                    // world-space, and copy in whichever matches our rest pose.
                    float asLocal = (cv[0] - _poseVerts[0]).sqrMagnitude;
                    float asWorld = (transform.InverseTransformPoint(cv[0]) - _poseVerts[0]).sqrMagnitude;
                    _clothIsLocal = asLocal <= asWorld;
                }
                v = cv;
                n = _cloth.normals;
            }
        }
        // Without simulation data, the back mesh takes the pose and recalculates normals from its
        // reversed winding.
        if (v == null)
        {
            for (int i = 0; i < _poseVerts.Length; i++) _backVerts[i] = _poseVerts[i];
            _back.vertices = _backVerts;
            _back.RecalculateNormals();
            return;
        }
        bool local = _clothIsLocal.GetValueOrDefault();
        for (int i = 0; i < v.Length; i++)
        {
            _backVerts[i] = local ? v[i] : transform.InverseTransformPoint(v[i]);
            Vector3 nn = n != null && i < n.Length ? (local ? n[i] : transform.InverseTransformDirection(n[i])) : Vector3.forward;
            // Cloth normals face the front, so they are negated for the back faces. A missing
            // normal defaults to forward before negation.
            _backNormals[i] = -nn;
        }
        _back.vertices = _backVerts;
        _back.normals = _backNormals;
    }

    void Teardown()
    {
        // Leaves the renderers and the Back child in place for Init to reuse. Clearing _ready
        // stops Update and LateUpdate until the next build.
        _ready = false;
        if (_cloth) DestroyImmediate(_cloth);
        var gw = GetComponent<GlobalWind>();
        if (gw) DestroyImmediate(gw);
        if (_pose) Destroy(_pose);
        if (_back) Destroy(_back);
        _cloth = null;
        _clothIsLocal = null;
    }

    void OnDestroy() => Teardown();
}
}
