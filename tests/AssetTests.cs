/*
 * These tests check the asset side of the curtains: the materials, pixel textures and icons that
 * CurtainAssets.Build gives each fabric, the analytic textures used when the graphics device is
 * headless, the fourteen concept images from DrapeConcepts, and the tiling and alpha rules of the
 * lace patterns. CurtainAssets keeps its fabrics and materials in static state that every test in
 * the "Engine" collection shares. Any test that rebuilds with other settings or renamed materials
 * therefore ends with a normal, non-headless Rebuild in a finally block, so later tests still see
 * the usual assets.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using DalraLia;
using DalraLia.Procedural;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("Engine")]
    public class AssetTests
    {
        static Texture2D Texture(Fabric f) => (Texture2D)f.Material.GetTexture("_MainTex");

        /// <summary>
        /// Clearing Ready through reflection and nulling every fabric's Material before Build means
        /// the assertions that follow can only see materials made by this call, not ones left over
        /// from an earlier build.
        /// </summary>
        static void Rebuild(bool headless)
        {
            SystemInfo.graphicsDeviceType = headless ? UnityEngine.Rendering.GraphicsDeviceType.Null : UnityEngine.Rendering.GraphicsDeviceType.OpenGLCore;
            typeof(CurtainAssets).GetProperty("Ready").SetValue(null, false);
            foreach (var f in CurtainAssets.Fabrics) f.Material = null;
            CurtainAssets.Build(new ManualLogSource("Tests"));
        }

        [Fact]
        public void Build_gives_every_fabric_a_cloned_material_its_pixel_texture_and_an_icon()
        {
            // The value is discarded, so the line is kept only for whatever reading World.Host
            // sets up.
            _ = World.Host;
            foreach (var f in CurtainAssets.Fabrics)
            {
                Assert.Equal("renreren_curtain_" + f.Id, f.Material.name);
                Assert.Equal(f.Sheer ? "Standard" : "Standard TwoSided", f.Material.shader.name);
                Assert.Equal(f.Sheer, f.Material.IsKeywordEnabled("_ALPHABLEND_ON"));
                // The cases are tried in order, so lace wins over sheer, and sheer wins over an id
                // containing "satin". A lace fabric expects 0.2, a plain sheer one 0.1, red_satin
                // 0.35 and any other opaque fabric 0.15.
                Assert.Equal(f.Lace > 0 ? 0.2f : f.Sheer ? 0.1f : f.Id.Contains("satin") ? 0.35f : 0.15f, f.Material.GetFloat("_Glossiness"));
                // The texture covers 4 m by 40 m of cloth at a fixed texel density. Lace gives 256
                // × 1280... wait: lace gives 256 × 2560 and other fabrics 128 × 1280, all point
                // filtered.
                int perMeter = f.Lace > 0 ? 64 : 32;
                var tex = Texture(f);
                Assert.Equal((perMeter * 4, perMeter * 40, FilterMode.Point), (tex.width, tex.height, tex.filterMode));
                var alphas = tex.GetPixels().Select(c => c.a).ToArray();
                // Lace alphas must round to one of four values. 0.97 is LaceAlpha(1), 0.56 is 0.42
                // × 1.33 = 0.5586 and 0.4 is 0.3 × 1.33 = 0.399, matching the net levels checked
                // in the lace test below.
                if (f.Lace > 0) Assert.All(alphas, a => Assert.Contains(Math.Round(a, 2), new[] { 0, 0.4, 0.56, 0.97 }));
                else if (f.Sheer) Assert.InRange(alphas[tex.width * 200], 0.28f, 0.72f);
                else Assert.All(alphas, a => Assert.Equal(1f, a));
                Assert.Equal(128, f.Icon.texture.width);
                // More than 100 distinct colours shows the 128-pixel icon is really drawn rather
                // than filled with one colour.
                Assert.True(f.Icon.texture.GetPixels().Distinct().Count() > 100);
            }
            var voile = Texture(CurtainAssets.Fabrics.Single(f => f.Id == "voile")).GetPixels();
            Assert.Equal(0f, voile[0].a);
            var red = Texture(CurtainAssets.Fabrics.Single(f => f.Id == "red_satin")).GetPixels()[0];
            Assert.True(red.r > 3 * red.g);
            Assert.Equal(new Color(0.13f, 0.12f, 0.11f), CurtainAssets.IronMat.color);
            Assert.Same(Texture2D.whiteTexture, CurtainAssets.BrassMat.GetTexture("_MainTex"));
            Assert.All(new[] { CurtainAssets.Rod, CurtainAssets.Finial, CurtainAssets.Band, CurtainAssets.Loop, CurtainAssets.Tail }, m => Assert.True(m.vertices.Length > 0));

            // Without the game's templates (a "renreren_" name is never taken as one), every material is a plain Standard one.
            var templates = Resources.FindObjectsOfTypeAll<Material>().Where(m => !m.name.StartsWith("renreren_")).ToArray();
            // Prefixing every other material's name hides the templates from Build. The finally
            // block strips the same prefix length back off and rebuilds, so the rename never
            // outlives the test.
            foreach (var m in templates) m.name = "renreren_" + m.name;
            try
            {
                Rebuild(headless: false);
                Assert.All(CurtainAssets.Fabrics, f => Assert.Equal(("renreren_curtain_" + f.Id, "Standard"), (f.Material.name, f.Material.shader.name)));
            }
            finally
            {
                foreach (var m in templates) m.name = m.name.Substring("renreren_".Length);
                Rebuild(headless: false);
            }
        }

        [Fact]
        public void On_a_headless_device_each_fabric_gets_the_analytic_texture_and_no_icon()
        {
            _ = World.Host;
            Rebuild(headless: true);
            try
            {
                foreach (var f in CurtainAssets.Fabrics)
                {
                    // Converting through Color32 and the implicit conversion to Color divides each
                    // byte by 255, which gives the same floats the built texture is expected to
                    // hold.
                    var expected = DrapeRender.FabricTexture(f.Id, 8).ToRgba().Select(p => new Color32(p.R, p.G, p.B, p.A)).ToArray();
                    Assert.Equal(expected.Select(c => (Color)c), Texture(f).GetPixels());
                    Assert.Null(f.Icon);
                }
                var textures = CurtainAssets.Fabrics.Select(f => Texture(f).GetPixels()).ToArray();
                // Each fabric's texture must hold more than one colour. Joining every pixel's
                // channels into one string per fabric then checks that no two fabrics share a
                // texture.
                Assert.All(textures, t => Assert.True(t.Distinct().Count() > 1));
                Assert.Equal(textures.Length, textures.Select(t => string.Join(",", t.Select(c => (c.r, c.g, c.b, c.a)))).Distinct().Count());
            }
            finally { Rebuild(headless: false); }
        }

        [Fact]
        public void All_gives_fourteen_named_images_that_are_not_blank()
        {
            var all = DrapeConcepts.All(48, 36);
            Assert.Equal(14, all.Select(a => a.name).Distinct().Count());
            // Comparing whole pixel strings proves the fourteen images differ from each other, not
            // just their names.
            Assert.Equal(14, all.Select(a => string.Join(",", a.img.ToRgba().Select(p => (p.R, p.G, p.B, p.A)))).Distinct().Count());
            // The web lace swatch is 768 × 576, which is sixteen times the 48 × 36 passed to All.
            Assert.Equal((768, 576), (all.Single(a => a.name == "lace_swatch_web").img.W, all.Single(a => a.name == "lace_swatch_web").img.H));
        }

        [Fact]
        public void The_lace_patterns_tile_seamlessly_and_keep_their_hem_and_alpha_rules()
        {
            // A repeat spans whole motif tiles, hem scallops and periods of the net and cord: 32, 16 and 6; 64, 16 and 3.
            foreach (var (style, repeat, net) in new[] { (1, 96, 0.3f), (2, 192, 0.42f), (3, 192, 1f) })
            {
                Func<int, int, float> lace = style == 1 ? DrapeRender.RosetteLace : style == 2 ? DrapeRender.FloralLace : (Func<int, int, float>)DrapeRender.WebLace;
                // Starting ty at -2 checks that rows above the top edge are always empty. Running
                // tx from -repeat means the periodicity check also covers negative columns.
                for (int ty = -2; ty < 160; ty++)
                    for (int tx = -repeat; tx < repeat; tx++)
                    {
                        float c = lace(tx, ty);
                        Assert.Equal(c, DrapeRender.Lace(style, tx, ty));
                        Assert.Equal(c, lace(tx + repeat, ty));
                        Assert.Contains(c, ty < 0 ? new[] { 0f } : new[] { 0f, net, 1f });
                    }
                // The float overload must give the same value at 5.5/64 and 70.5/64 as the integer
                // one at texel (5, 70). This shows it takes coordinates in units of 64 texels and
                // samples within that texel.
                Assert.Equal(DrapeRender.Lace(style, 5, 70), DrapeRender.Lace(style, 5.5f / 64f, 70.5f / 64f));
            }
            // Style 0 is not one of the three styles above and gives the rosette pattern.
            Assert.Equal(DrapeRender.RosetteLace(3, 20), DrapeRender.Lace(0, 3, 20));
            // Row 9 is cord with a gap at every fourth column, and row 10 is solid.
            for (int tx = 0; tx < 8; tx++)
            {
                Assert.Equal(tx % 4 == 0 ? 0f : 1f, DrapeRender.RosetteLace(tx, 9));
                Assert.Equal(1f, DrapeRender.RosetteLace(tx, 10));
            }
            // LaceAlpha maps 1 to 0.97 and 0.8 to 0.9. Net level 0.42 is scaled by 1.33 to 0.5586,
            // which is the 0.56 seen in the built lace textures.
            Assert.Equal((0.97f, 0.9f), (DrapeRender.LaceAlpha(1f), DrapeRender.LaceAlpha(0.8f)));
            Assert.Equal(0.42f * 1.33f, DrapeRender.LaceAlpha(0.42f), 5);
        }
    }
}
