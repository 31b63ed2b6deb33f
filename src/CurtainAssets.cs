/*
 * Builds, once per game session, the materials, pixel textures, icon sprites and meshes that
 * curtain drapes use, taking templates and source pixels from objects the game has already loaded.
 * Build first picks two Standard-shader templates by keyword set and looks for two vanilla
 * two-sided cloth materials. It then gives each fabric definition a cloned material carrying its
 * own pixel texture, plus an icon sprite. Pixel textures come from VanillaFabric, which samples
 * two vanilla textures cached once as static pixel arrays; when headless, or when those textures
 * are missing, an analytic procedural stub is used instead. SashFor returns the metal and sash
 * materials, which stay null until Build has run.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using RenrerenCosmos.Procedural;
using UnityEngine;
using CP = DalraLia.Procedural;

namespace DalraLia
{
    /// <summary>
    /// Built once at game start from live game objects: readable copies of the vanilla textures, procedural
    /// materials/meshes/icons. Everything here is created programmatically; the mod ships
    /// no assets at all.
    /// </summary>
    internal static class CurtainAssets
    {
        // ---------------- materials ----------------
        public static Material IronMat, BrassMat, GoldSashMat, BlackSashMat, RibbonMat;

        // ---------------- meshes ----------------
        public static Mesh Rod, Finial, Band, Loop, Tail;

        /// <summary>
        /// Set only as the last step of Build, so it is true only once every fabric, material and
        /// mesh has been built.
        /// </summary>
        public static bool Ready { get; private set; }

        /// <summary>
        /// Without a graphics device, textures are cut to 8 rows, vanilla pixels are not read, and
        /// icons are skipped.
        /// </summary>
        public static bool Headless => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        // ---------------- build, run once ----------------
        public static void Build(ManualLogSource log)
        {
            // A later call returns at once, so materials, sprites and meshes are not rebuilt or
            // duplicated.
            if (Ready) return;
            // Materials named "renreren_" are excluded so that nothing this mod created is ever
            // chosen as a template.
            Material[] mats = Resources.FindObjectsOfTypeAll<Material>()
                .Where(m => m && !m.name.StartsWith("renreren_", StringComparison.Ordinal)).ToArray();

            // 1. building materials: Standard shader with emission and normal map on, nothing else.
            _opaqueTpl = mats.Where(m => m.shader && m.shader.name == "Standard" && m.IsKeywordEnabled("_EMISSION")
                                         && OnlyKeywords(m, "_EMISSION", "_NORMALMAP"))
                .OrderBy(m => m.shaderKeywords.Length).ThenBy(m => m.name).FirstOrDefault();
            // The fewest keywords, then the name, wins, so the same template is chosen from run to
            // run; a miss leaves the template null, and Make or the fabric loop then fall back to
            // plain Standard.
            _alphaTpl = mats.Where(m => m.shader && m.shader.name == "Standard" && m.IsKeywordEnabled("_ALPHABLEND_ON")
                                        && OnlyKeywords(m, "_EMISSION", "_NORMALMAP", "_ALPHABLEND_ON"))
                .OrderBy(m => m.shaderKeywords.Length).ThenBy(m => m.name).FirstOrDefault();

            // 2. cloth materials: Standard TwoSided, cloned from vanilla materials that use it. Two materials
            //    for two cuts of cloth: jutered_mat is a sail, Banner_Dvergr_mat a heavy woven banner.
            Material sailTpl = mats.FirstOrDefault(m => m.name == "jutered_mat" && m.shader && m.shader.name == "Standard TwoSided");
            // heavyTpl also serves as the fallback template for sheer fabrics when no
            // alpha-blended template exists.
            Material heavyTpl = mats.FirstOrDefault(m => m.name == "Banner_Dvergr_mat" && m.shader && m.shader.name == "Standard TwoSided");
            // True only when both cloth templates were found; the log line below reports it.
            TwoSided = sailTpl && heavyTpl;

            // WhiteSheer is also an element of Fabrics, and both Distinct and the Material check
            // below keep it from being built twice.
            foreach (Fabric f in Fabrics.Concat(new[] { WhiteSheer }).Distinct())
            {
                // Fabrics are shared static objects, so one that already has a material keeps it;
                // this lets a retried Build finish only the ones left over.
                if (f.Material) continue;
                Texture2D tex = PixelTexture(f);
                // Sheer fabrics prefer the alpha-blended template, then the heavy banner; opaque
                // fabrics prefer the sail, then the opaque template. For example, voile with an
                // alpha template found becomes a clone of _alphaTpl.
                Material tpl = f.Sheer ? (_alphaTpl ? _alphaTpl : heavyTpl) : (sailTpl ? sailTpl : _opaqueTpl);
                // Without a template, a plain Standard material is used, as in Make.
                f.Material = tpl ? new Material(tpl) : new Material(Shader.Find("Standard"));
                // The renreren_ prefix keeps this clone out of the template search on any later
                // scan.
                f.Material.name = "renreren_curtain_" + f.Id;
                // White leaves the texture's colours unchanged; each fabric's tint is baked into
                // its pixels.
                f.Material.color = Color.white;
                SetTex(f.Material, "_MainTex", tex);
                // Lace gets 0.2, other sheer fabrics 0.10, ids containing "satin" 0.35, and the
                // rest 0.15. For example, red_satin gets 0.35, while black_over_sheer and
                // burgundy_velvet get 0.15.
                if (f.Material.HasProperty("_Glossiness")) f.Material.SetFloat("_Glossiness", f.Lace > 0 ? 0.2f : f.Sheer ? 0.10f : f.Id.Contains("satin") ? 0.35f : 0.15f);
                if (f.Material.HasProperty("_Metallic")) f.Material.SetFloat("_Metallic", 0f);
                if (f.Material.HasProperty("_Cutoff")) f.Material.SetFloat("_Cutoff", 0.5f);
                // The scale is set only when the cloned template brought a normal map with it.
                if (f.Material.HasProperty("_BumpMap") && f.Material.GetTexture("_BumpMap"))
                    f.Material.SetTextureScale("_BumpMap", new Vector2(2f, 3f));
                // Lace icons depend on the lace kind. Dyed icons take the fabric colour and a
                // value picked by Gloss above 0.5: red_satin (0.70) passes 55, burgundy_velvet
                // (0.30) passes 12.
                Image icon = Headless ? null
                    : f.Lace > 0 ? CP.DrapeConcepts.LaceIcon(f.Lace, 128)
                    : f.Dyed ? CP.DrapeConcepts.DyedIcon(new Col(f.Color.r, f.Color.g, f.Color.b, 1f), f.Gloss > 0.5f ? 55 : 12, 128)
                    : CP.DrapeConcepts.Icon(f.Id, 128);
                // A null icon, as when headless, leaves the fabric with no sprite.
                f.Icon = icon == null ? null : ToSprite(icon, "renreren_curtain_icon_" + f.Id);
            }
            // metal and sash materials (cloned from the opaque Standard template, real metallic/gloss floats)
            IronMat = Make(_opaqueTpl, "renreren_curtain_iron", new Color(0.13f, 0.12f, 0.11f), 0.5f, 0.75f, Color.black);
            // Make takes gloss before metallic: brass is gloss 0.65 and metallic 0.90, while the
            // black sash is glossy (0.80) but not metallic.
            BrassMat = Make(_opaqueTpl, "renreren_curtain_brass", new Color(0.78f, 0.60f, 0.33f), 0.65f, 0.90f, Color.black);
            GoldSashMat = Make(_opaqueTpl, "renreren_curtain_gold", new Color(0.83f, 0.66f, 0.32f), 0.70f, 0.85f, Color.black);
            BlackSashMat = Make(_opaqueTpl, "renreren_curtain_blacksash", new Color(0.03f, 0.03f, 0.035f), 0.80f, 0f, Color.black);
            RibbonMat = Make(_opaqueTpl, "renreren_curtain_ribbon", new Color(0.84f, 0.76f, 0.62f), 0.25f, 0f, Color.black);

            // meshes
            Rod = CurtainMeshes.CylinderX(0.016f, 16);
            Finial = CurtainMeshes.Sphere(16, 10);
            Band = CurtainMeshes.Torus(1f, 0.08f, 32, 8);
            Loop = CurtainMeshes.Torus(1f, 0.18f, 24, 8);
            Tail = CurtainMeshes.Tail();

            // An exception before this point leaves Ready false, so the next Build call tries
            // again.
            Ready = true;
            log.LogInfo($"Curtain assets built: {Fabrics.Length} fabrics; vanilla cloth templates " +
                        $"{(TwoSided ? "jutered_mat + Banner_Dvergr_mat (two-sided)" : "NOT found, using Standard")}; " +
                        $"opaque={(_opaqueTpl ? _opaqueTpl.name : "<none>")} alpha={(_alphaTpl ? _alphaTpl.name : "<none>")}");
        }

        // ---------------- readable, uncompressed copy of a GPU-only texture ----------------
        public static Texture2D ReadableCopy(string textureName)
        {
            // Searches every loaded Texture2D, not only those in the scene, for an exact name
            // match; with no match the method returns null.
            Texture2D src = Resources.FindObjectsOfTypeAll<Texture2D>().FirstOrDefault(t => t && t.name == textureName);
            if (!src) return null;
            // The source may not be CPU-readable, so it is drawn into a temporary ARGB32 render
            // target and read back from there.
            RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The caller's active render target is saved so that the finally block can restore it.
            RenderTexture prev = RenderTexture.active;
            try
            {
                Graphics.Blit(src, rt);
                // ReadPixels reads from the active render target, so the target must be made
                // active first.
                RenderTexture.active = rt;
                Texture2D copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false) { name = textureName + "_readable" };
                copy.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
                // The copy stays readable, because LoadVanillaFabric calls GetPixels on it.
                copy.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                return copy;
            }
            finally
            {
                // Runs even when a step above throws, so the caller's target is restored and the
                // temporary one released.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        // ---------------- vanilla fabrics, read from the game, one shared noise recipe ----------------
        public static bool TwoSided { get; private set; }
        /// <summary>
        /// Grayscale sources cached by LoadVanillaFabric; a null _sail means they are not loaded
        /// yet.
        /// </summary>
        private static Color[] _sail, _weave;
        private static int _sailW, _sailH, _weaveW, _weaveH;
        /// <summary>
        /// Average grayscale of each texture; dividing a sample by it gives about 1 for average
        /// brightness.
        /// </summary>
        private static float _sailMean, _weaveMean;
        private static bool LoadVanillaFabric()
        {
            // Cached after the first success, so the textures are read only once.
            if (_sail != null) return true;
            Texture2D sail = ReadableCopy("sail_white"), weave = ReadableCopy("jutecarpet_d");
            // A copy made while the other texture is missing is destroyed too, so a retry leaks none.
            if (!sail || !weave) { if (sail) UnityEngine.Object.Destroy(sail); if (weave) UnityEngine.Object.Destroy(weave); return false; }
            // Only the pixel arrays and sizes are kept; the textures are destroyed just after.
            _sail = sail.GetPixels(); _sailW = sail.width; _sailH = sail.height;
            _weave = weave.GetPixels(); _weaveW = weave.width; _weaveH = weave.height;
            _sailMean = _sail.Average(c => c.grayscale); _weaveMean = _weave.Average(c => c.grayscale);
            UnityEngine.Object.Destroy(sail); UnityEngine.Object.Destroy(weave);
            return true;
        }
        /// <summary>Tileable mirror sample of a vanilla fabric.</summary>
        private static float Lum(Color[] px, int w, int h, float u, float v, float crop = 0f)
        {
            // Triangle-wave mirroring: u 0 gives 0, u 1 gives 1, u 2 gives 0 again, so the image
            // runs forward then backward and its edges meet. Crop then narrows the range to
            // crop..1-crop: with crop 0.18 and u 0.5, Repeat gives 0.25, the wave gives 0.5, and
            // au = 0.18 + 0.64 * 0.5 = 0.5.
            float au = crop + (1 - 2f * crop) * (1 - Mathf.Abs(2f * Mathf.Repeat(u * 0.5f, 1f) - 1f));
            float av = crop + (1 - 2f * crop) * (1 - Mathf.Abs(2f * Mathf.Repeat(v * 0.5f, 1f) - 1f));
            // Row-major lookup; the clamp keeps au or av of exactly 1 from indexing past the last
            // row or column.
            return px[Mathf.Clamp((int)(av * h), 0, h - 1) * w + Mathf.Clamp((int)(au * w), 0, w - 1)].grayscale;
        }

        /// <summary>Full pixel texture from the vanilla fabrics: sail_white shades the folds, jutecarpet_d adds
        /// the weave, and each fabric tints and sets alpha on top.</summary>
        private static Color32[] VanillaFabric(Fabric f, int cols, int rows, int tpm)
        {
            string id = f.Id;
            // Row-major, cols pixels per row; row 0 is the first row handed to SetPixels32.
            Color32[] pix = new Color32[cols * rows];
            for (int j = 0; j < rows; j++)
            {
                // Distance in metres from row 0, at tpm pixels per metre.
                float v = (j + 0.5f) / tpm;
                // For example, v = 1.1 m gives 0.5; past 2.2 m vIso turns negative and embroidery
                // is skipped.
                float vIso = 1f - v / EmbroideryRefDrop;          // 0 at a 2.2 m length, 1 at the top
                for (int i = 0; i < cols; i++)
                {
                    float xm = (i + 0.5f) / tpm;
                    // u runs 0 to 1 over one horizontal tile, and a turns one full circle, so
                    // noise sampled on that circle matches at both sides and the texture repeats
                    // without a seam.
                    float u = xm / FabricTileMeters;
                    float a = u * 2f * Mathf.PI;
                    // Two noise fields, the second offset by 9 along the third axis so it differs
                    // from the first, jitter where the sail texture is sampled.
                    float nx = (Noise.Fbm(new V3(Mathf.Cos(a) * 1.2f, Mathf.Sin(a) * 1.2f, v * 0.35f), 5, 2, 2f, 0.5f) - 0.5f) * 0.50f;
                    float mh = (Noise.Fbm(new V3(Mathf.Cos(a) * 1.2f, Mathf.Sin(a) * 1.2f, v * 0.35f + 9f), 6, 2, 2f, 0.5f) - 0.5f) * 0.90f;
                    // fold shading rendered into the colour: lit fronts and sheltered grooves; the weave is
                    // blended in lightly on top.
                    float fold = (1 - Mathf.Abs(2f * u - 1f)) * 0.8f;
                    // Fold shape plus noise choose the sail sample, inside the 0.18 crop; dividing
                    // by the mean centres the shading near 1.
                    float m = Lum(_sail, _sailW, _sailH, fold + nx, v / 2.5f + mh, 0.18f) / _sailMean;
                    // The weave repeats every 0.5 m and may move brightness by no more than 12
                    // percent.
                    float wv = Mathf.Clamp(Lum(_weave, _weaveW, _weaveH, xm * 2, v * 2, 0f) / _weaveMean, 0.88f, 1.12f);
                    // Only 15 percent of the weave is mixed in: m 1.0 with wv 1.12 gives 1.018.
                    float look = Mathf.Lerp(m, m * wv, 0.15f);
                    Color tex; float alpha = 1f;
                    // LerpUnclamped with 1.30 makes the shading stronger than the sample itself:
                    // look 0.9 gives a factor of 0.87.
                    if (f.Lace > 0)
                    {
                        float lc = CP.DrapeRender.Lace(f.Lace, i, j);
                        tex = f.Color * Mathf.LerpUnclamped(1f, look, 1.30f); alpha = CP.DrapeRender.LaceAlpha(lc);
                        // Lace writes its pixel here; continue skips the shared write at the end
                        // of the loop.
                        pix[j * cols + i] = new Color32((byte)(Mathf.Clamp01(tex.r) * 255), (byte)(Mathf.Clamp01(tex.g) * 255), (byte)(Mathf.Clamp01(tex.b) * 255), (byte)(alpha * 255));
                        continue;
                    }
                    else if (f.Dyed) tex = f.Color * Mathf.LerpUnclamped(1f, look, 1.25f);
                    else switch (id)
                        {
                            // black_over_sheer is neither Dyed nor Lace, so its texture is the
                            // same dark satin as black_satin.
                            case "black_satin": case "black_over_sheer": tex = new Color(0.085f, 0.080f, 0.100f) * Mathf.LerpUnclamped(1f, look, 1.4f); break;
                            case "white_satin": tex = new Color(0.86f, 0.83f, 0.77f) * Mathf.LerpUnclamped(1f, look, 1.10f); break;
                            // Among the defined fabrics, only white_sheer and voile get here.
                            // Alpha is half of look squared, held to 0.28..0.72: look 1 gives 0.5,
                            // look 1.5 gives 0.72.
                            default:
                                tex = new Color(0.95f, 0.93f, 0.89f) * Mathf.Lerp(1f, look, 0.6f);
                                alpha = Mathf.Clamp(0.5f * Mathf.Pow(look, 2.0f), 0.28f, 0.72f);
                                // embroidery and the cut hem apply to VOILE only; white_sheer stays plain
                                if (id == "voile")
                                {
                                    // cream leaves, faded out against the reference drape length
                                    float embr = vIso > 0f ? PixelEmbroidery(i, j, cols) : 0f;
                                    // Strong embroidery is nearly opaque cream; weaker strokes are
                                    // dimmed to 90 percent.
                                    if (embr > 0.35f) { tex = new Color(1f, 1f, 0.98f) * (embr > 0.8f ? 1f : 0.9f); alpha = 0.95f; }
                                    // Cut hem: pixels become fully transparent below 0.033 to
                                    // 0.059 m of v. |sin(xm * 31.4)| repeats about every 0.1 m of
                                    // width, which scallops the edge.
                                    if (v < 0.033f + 0.026f * Mathf.Abs(Mathf.Sin(xm * 31.4f))) alpha = 0;
                                }
                                break;
                        }
                    // Channels are clamped to 0..1 and scaled, so 1.0 becomes 255.
                    pix[j * cols + i] = new Color32((byte)(Mathf.Clamp01(tex.r) * 255), (byte)(Mathf.Clamp01(tex.g) * 255), (byte)(Mathf.Clamp01(tex.b) * 255), (byte)(alpha * 255));
                }
            }
            return pix;
        }

        /// <summary>Embroidery strength of one pixel: 4x4 sub-samples inside the pixel, the strongest wins.</summary>
        private static float PixelEmbroidery(int x, int y, int cols)
        {
            // Keeping the maximum over 16 sub-samples lets thin strokes that miss the pixel centre
            // still show.
            float m = 0f;
            for (int sy = 0; sy < 4; sy++)
                for (int sx = 0; sx < 4; sx++)
                {
                    // Here u is in metres, not a fraction of the tile; TexelsPerMeter matches the
                    // voile texture because voile is not lace.
                    float u = (x + (sx + 0.5f) / 4f) / CP.DrapeRender.TexelsPerMeter;
                    float vIso = 1f - (y + (sy + 0.5f) / 4f) / CP.DrapeRender.TexelsPerMeter / EmbroideryRefDrop;
                    m = Mathf.Max(m, CP.DrapeRender.Embroidery(u, vIso, 61));
                }
            return m;
        }

        // Texturing: the texture covers one TextureDropMeters-long drop vertically and repeats every
        // FabricTileMeters horizontally.
        public const float TextureDropMeters = 40f;
        /// <summary>
        /// With pm pixels per metre, a texture is 4 * pm columns wide and 40 * pm rows tall.
        /// </summary>
        public const float FabricTileMeters = 4f;
        /// <summary>Drape length the embroidery is laid out against.</summary>
        private const float EmbroideryRefDrop = 2.2f;

        private static Texture2D PixelTexture(Fabric f)
        {
            string id = f.Id;
            // lace at 64 px/m: a 2 m drop is 128 px wide, enough for the 12 px rosette to land near a pixel
            // centre instead of on a corner gap
            int pm = f.Lace > 0 ? CP.DrapeRender.LaceTexelsPerMeter : CP.DrapeRender.TexelsPerMeter;
            // Headless builds use only 8 rows.
            int rows = Headless ? 8 : (int)(TextureDropMeters * pm);
            Color32[] tex; int cols;
            // A failed load leaves _sail null, so every later fabric tries the load again and then
            // falls back to the stub.
            if (!Headless && LoadVanillaFabric())
            {
                cols = (int)(FabricTileMeters * pm);
                tex = VanillaFabric(f, cols, rows, pm);
            }
            else
            {
                Image img = CP.DrapeRender.FabricTexture(id, rows);   // headless: analytic stub
                // In this branch the stub image decides the width.
                cols = img.W;
                Rgba[] px = img.ToRgba();
                tex = new Color32[px.Length];
                for (int i = 0; i < px.Length; i++) tex[i] = new Color32(px[i].R, px[i].G, px[i].B, px[i].A);
            }
            Texture2D t = new Texture2D(cols, rows, TextureFormat.RGBA32, true) { name = "renreren_curtain_px_" + id };
            // Point filtering keeps pixels hard-edged even though mipmaps are generated.
            t.filterMode = FilterMode.Point;
            // Repeat across the width matches the seamless noise; rows clamp, since one drop
            // covers the texture vertically.
            t.wrapModeU = TextureWrapMode.Repeat; t.wrapModeV = TextureWrapMode.Clamp;
            t.anisoLevel = 0;
            t.SetPixels32(tex);
            // After upload the CPU copy is dropped; these textures are never read back.
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return t;
        }

        /// <summary>Tie sash / bow material by fabric.</summary>
        public static Material SashFor(Fabric f) => f.Sash == "black" ? BlackSashMat : f.Sash == "ribbon" ? RibbonMat : GoldSashMat;

        // ---------------- helpers ----------------
        private static Material _opaqueTpl; private static Material _alphaTpl;
        /// <summary>
        /// Also true for a material with no keywords, so callers check the required keyword
        /// separately.
        /// </summary>
        private static bool OnlyKeywords(Material m, params string[] allowed) { return m.shaderKeywords.All(k => allowed.Contains(k)); }
        /// <summary>
        /// Clones the template, or falls back to a plain Standard material, and strips it down to
        /// flat colour, gloss and metallic.
        /// </summary>
        private static Material Make(Material tpl, string name, Color color, float gloss, float metallic, Color emission)
        {
            Material m = tpl ? new Material(tpl) : new Material(Shader.Find("Standard"));
            m.name = name;
            foreach (string p in new[] { "_BumpMap", "_MetallicGlossMap", "_SpecGlossMap", "_OcclusionMap", "_ParallaxMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMap" })
                if (m.HasProperty(p)) m.SetTexture(p, null);
            // White maps let the colour and emission values alone set the look.
            SetTex(m, "_MainTex", Texture2D.whiteTexture);
            SetTex(m, "_EmissionMap", Texture2D.whiteTexture);
            m.color = color;
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", emission);
            // These materials take no part in global illumination.
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            // Set to the same gloss value, in case the shader reads its smoothness scale from this
            // property.
            if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", gloss);
            return m;
        }
        private static void SetTex(Material m, string prop, Texture t)
        {
            // Templates differ in their properties, so a missing one is skipped quietly.
            if (!m.HasProperty(prop)) return;
            m.SetTexture(prop, t);
            // Clears any tiling or offset the cloned template brought with it.
            m.SetTextureScale(prop, Vector2.one);
            m.SetTextureOffset(prop, Vector2.zero);
        }
        private static Sprite ToSprite(Image img, string name)
        {
            Texture2D t = new Texture2D(img.W, img.H, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp };
            Rgba[] px = img.ToRgba();
            Color32[] c = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++) c[i] = new Color32(px[i].R, px[i].G, px[i].B, px[i].A);
            t.SetPixels32(c); t.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            // The sprite pivots on its centre at 100 pixels per unit.
            return Sprite.Create(t, new Rect(0, 0, img.W, img.H), new Vector2(0.5f, 0.5f), 100f);
        }

        // ---------------- fabric definitions ----------------
        /// <summary>White Sheer: a lighter white sheer, also worn beneath black satin.</summary>
        public static readonly Fabric WhiteSheer = new Fabric
        {
            Id = "white_sheer", Name = "White Sheer Drapes",
            Description = "Light, airy sheer that glows when the sun is behind it.",
            Color = new Color(0.97f, 0.96f, 0.93f, 0.42f), Gloss = .45f, Sheer = true,
            RibbonBow = true, Sash = "ribbon", FoldsPerMeter = 5, Depth = .06f, Seed = 21,
        };

        /// <summary>
        /// Build loops over this array. WhiteSheer appears here and also as black_over_sheer's
        /// Under, so one object, material and texture serve both uses.
        /// </summary>
        public static readonly Fabric[] Fabrics = new[]
        {
            new Fabric { Id = "black_satin", Name = "Black Satin Drapes", Description = "Heavy black satin with a cool sheen. Gold tie-backs.", Color = new Color(0.030f, 0.030f, 0.035f), Gloss = .82f, Sash = "gold", Seed = 11 },
            new Fabric { Id = "white_satin", Name = "White Satin Drapes", Description = "Soft white satin. Black tie-backs.", Color = new Color(0.86f, 0.84f, 0.80f), Gloss = .62f, Sash = "black", Seed = 41 },
            WhiteSheer,
            new Fabric { Id = "black_over_sheer", Name = "Black Satin over White Sheer", Description = "Black satin that ties back to reveal white sheer behind it.", Color = new Color(0.030f, 0.030f, 0.035f), Gloss = .82f, Sash = "gold", Seed = 31, Under = WhiteSheer },
            new Fabric { Id = "voile", Name = "Embroidered Voile", Description = "White sheer voile with leafy embroidery along the hem, tied with linen ribbon bows.", Color = new Color(1f, 1f, 1f, 1f), Gloss = .40f, Sheer = true, Embroidered = true, RibbonBow = true, Sash = "ribbon",
                FoldsPerMeter = 5.0f, Depth = .065f, Seed = 61 },
            new Fabric { Id = "red_satin", Name = "Red Satin Drapes", Description = "Rich red satin with a warm sheen. Gold tie-backs.", Color = new Color(0.62f, 0.07f, 0.08f), Gloss = .70f, Dyed = true, Sash = "gold", Seed = 71 },
            new Fabric { Id = "burgundy_velvet", Name = "Burgundy Velvet Drapes", Description = "Deep burgundy velvet, heavy and soft. Gold tie-backs.", Color = new Color(0.33f, 0.045f, 0.085f), Gloss = .30f, Dyed = true, Sash = "gold",
                FoldsPerMeter = 3.8f, Depth = .085f, Seed = 81 },
            new Fabric { Id = "blue_satin", Name = "Royal Blue Satin Drapes", Description = "Royal blue satin with a cool sheen. Gold tie-backs.", Color = new Color(0.10f, 0.19f, 0.55f), Gloss = .70f, Dyed = true, Sash = "gold", Seed = 91 },
            new Fabric { Id = "green_satin", Name = "Forest Green Satin Drapes", Description = "Forest green satin. Gold tie-backs.", Color = new Color(0.08f, 0.31f, 0.15f), Gloss = .70f, Dyed = true, Sash = "gold", Seed = 101 },
            // translucent black lace sheers: the alpha comes from DrapeRender.LaceAlpha in the pixel texture,
            // so the material needs no change.
            new Fabric { Id = "black_lace", Name = "Black Lace Drapes", Description = "Black lace: rosettes on a fine net with a scalloped hem. Light shows through the pattern. Black tie-backs.", Color = new Color(0.070f, 0.065f, 0.080f, 1f), Gloss = .30f, Sheer = true, Lace = 1, Sash = "black", FoldsPerMeter = 4.6f, Depth = .06f, Seed = 111 },
            new Fabric { Id = "black_lace_floral", Name = "Black Floral Lace Drapes", Description = "Dense black floral lace: roses, leaves and curling scrolls on a honeycomb net, with a scalloped hem. Black tie-backs.", Color = new Color(0.070f, 0.065f, 0.080f, 1f), Gloss = .30f, Sheer = true, Lace = 2, Sash = "black", FoldsPerMeter = 4.6f, Depth = .06f, Seed = 121 },
            new Fabric { Id = "black_lace_web", Name = "Spider Web Lace Drapes", Description = "Black lace of orb webs with little spiders, some hanging on a thread, and a scalloped hem of web fans. Black tie-backs.", Color = new Color(0.070f, 0.065f, 0.080f, 1f), Gloss = .30f, Sheer = true, Lace = 3, Sash = "black", FoldsPerMeter = 4.6f, Depth = .06f, Seed = 131 },
        };
    }
}
