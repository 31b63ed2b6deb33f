using RenrerenCosmos.Procedural;
using System;
using System.Threading.Tasks;

namespace DalraLia.Procedural
{
    /// <summary>
    /// Art-directed curtain render: the standard French window composition (two
    /// floor-length panels pulled back to a central column, the far edge held at a
    /// dark holdback) drawn with real fold shape, gathering compression along each
    /// panel, silk sheen shaped by the folds, a shadowed interior side, and a lit
    /// window behind translucent curtains.
    /// </summary>
    public static class DrapeRender
    {
        const float WX = 4f, WY = 3f;                 // world, metres, to the floor
        const float WinX0 = 1.15f, WinX1 = 2.85f;     // window between panels
        const float WinY0 = 0.95f, WinY1 = 2.5f;
        const int FloralTile = 64;        // one lace repeat, in lace texels
        const int FloralHem = 16;         // plain decorated hem band atop the pattern

        public const float EmbroideryTile = 1f;   // one repeat per metre either way
        public const int TexelsPerMeter = 32;     // fabric texture resolution
        public const int LaceTexelsPerMeter = 64; // crisper motifs

        public static Image Render(int w, int h, Room room, params Drape[] drapes)
        {
            var img = new Image(w, h);
            Parallel.For(0, h, j =>
            {
                for (int i = 0; i < w; i++)
                {
                    float x = (i + 0.5f) / w * WX, y = (j + 0.5f) / h * WY;
                    Col bg = Background(room, x, y, out float win);
                    // composite each panel over whatever is behind it
                    foreach (var d in drapes)
                        if (Sample(d, room, x, y, win, out Col c, out float a)) bg = Col.Lerp(bg, c, a).WithA(1);
                    // ribbon bows last, over everything
                    foreach (var d in drapes) if (d.RibbonBow && d.TieV >= 0) bg = Bow(d, bg, x, y);
                    // The rod and finials go over every panel and bow. In drapes, later entries
                    // paint over earlier ones, and bows appear only where TieV is set, since Bow
                    // sizes itself from the span there.
                    bg = Rod(bg, x, y);
                    // interior of the room darkens toward its near edges
                    float core = 1f - 0.35f * M.Pow(((x / WX - 0.5f) * (x / WX - 0.5f) + (y / WY - 0.5f) * (y / WY - 0.5f)) * 2.2f, 1.2f);
                    // Vignette: core is 1 at the centre (2, 1.5). At a corner the term is 1.1^1.2,
                    // about 1.12, so core drops to about 0.61.
                    bg = bg * core;
                    img[i, j] = new Col(Tone(bg.R), Tone(bg.G), Tone(bg.B), 1f);
                }
            });
            return img;
        }

        // soft shoulder: linear below ~0.8, then an exponential roll-off — never a hard ceiling
        static float Tone(float v)
        {
            v = Math.Max(0f, v);
            // Both pieces give 0.8 with slope 1 at the joint, so there is no kink. An input of 1.0
            // maps to about 0.926, and no input reaches 1.
            return v < 0.8f ? v : 0.8f + 0.2f * (1f - (float)Math.Exp(-(v - 0.8f) * 5f));
        }

        // The panel's folds: a wobbling sine profile across the width whose
        // amplitude is sculpted by gathering, so compressed width reads as deeper,
        // heavier folds.
        static float FoldZ(Drape d, float u, float v, float compress)
            => FoldAmp(d.Depth, v, compress) * FoldShape(d.Folds, d.Seed, u, v);

        // the pure fold profile (amplitude in [-1,1]) — side-free, shared with the
        // folded renderer
        public static float FoldShape(float folds, int seed, float u, float v)
        {
            // nothing is perfectly straight: a noisy profile and fold spacing so no
            // two widths read alike
            float prof = 0.90f * M.Sin(v * 2.3f + seed) + 1.4f * (Noise.Fbm(new V3(u * 1.6f, v * 1.4f, seed * 3.1f), seed, 3, 2f, 0.5f) - 0.5f);
            float tau = folds * 2f * M.PI;
            return M.Sin(tau * u + prof) * 0.65f + M.Sin(tau * 2.13f * u + prof * 1.7f + 1.3f) * 0.22f + M.Sin(tau * 0.47f * u + 0.4f + v) * 0.3f;
        }

        // the gathering amplitude envelope, [0, depth], applies to any fold profile
        public static float FoldAmp(float depth, float v, float compress)
            => depth * M.Pow(compress, 0.75f) * (0.55f + 0.45f * v) * (0.45f + 0.55f * M.Smooth(0f, 0.06f, v));

        // How pulled the width is at height v: 1 at the tie-back, easing to 0 at
        // the rod and at the hem.
        static float Pinch(Drape d, float v)
        {
            // A negative TieV means a straight hang with no pinch, no inset and no tie band.
            if (d.TieV < 0) return 0f;
            return Pinch(d.TieV, v);
        }
        /// <summary>
        /// tieV must lie strictly between 0 and 1, or a branch divides by zero. With tieV 0.5, v
        /// 0.25 gives 0.5^2.4, about 0.19, and v 0.75 gives 0.125.
        /// </summary>
        public static float Pinch(float tieV, float v)
            => v <= tieV ? M.Pow(v / tieV, 2.4f) : M.Pow(1f - M.Clamp01((v - tieV) / (1f - tieV)), 3f);

        // Width multiplier at height v: pinched to TieWidth at the waist, then
        // easing out to a flare at the hem.
        static float WidthFactor(Drape d, float v)
            => (1f - (1f - d.TieWidth) * Pinch(d, v))
               * (1f + d.Flare * M.Smooth(0.72f, 1f, v));

        // The outer edge retreats from the anchor as the panel pulls back toward the
        // tie-back, so each curtain hangs within roughly its own span.
        static float OuterInset(Drape d, float v) => d.Width * 0.12f * Pinch(d, v);

        // The panel extends inward from its anchor, shrinking toward the tie-back.
        static void Span(Drape d, float v, out float left, out float extent)
        {
            // FromLeft panels start just inside the anchor and extend right; the others end just
            // inside it.
            extent = d.Width * WidthFactor(d, v);
            float inset = OuterInset(d, v);
            left = d.FromLeft ? d.Anchor + inset : d.Anchor - inset - extent;
        }

        static bool Sample(Drape d, Room room, float x, float y, float windowLight, out Col color, out float alpha)
        {
            color = default; alpha = 0;
            float T = d.Top - d.Bottom;
            // Top must exceed Bottom. v may run slightly past 1 so the floor fade in the final
            // alpha can reach zero.
            float v = (d.Top - y) / T; // 0 = rod, 1 = floor
            if (v < 0 || v > 1.005f) return false;

            float wf = WidthFactor(d, v);

            float left, extent; Span(d, v, out left, out extent);
            // u runs across the hanging fabric, 0 = outer edge, 1 = inner edge
            float u = d.FromLeft ? (x - left) / extent : (left + extent - x) / extent;
            // u is mirrored so that 0 is always the outer edge. eps is 4 mm of world width in u
            // units; with extent 0.8 m it is 0.005. The same margin softens both side edges in the
            // final alpha.
            float eps = 0.004f / extent;
            if (u < -eps || u > 1f + eps) return false;

            // compression of the gathered width at this height (1 = full width, small = ruched)
            float compress = 1f / wf;
            float z = FoldZ(d, u, v, compress);
            // surface normal via finite differences of the heightfield
            float dudx = 0.0025f;
            float dz_du = (FoldZ(d, u + dudx, v, compress) - FoldZ(d, u - dudx, v, compress)) / (2f * dudx);
            float dvy = 0.004f;
            float dz_dv = (FoldZ(d, u, v + dvy, compress) - FoldZ(d, u, v - dvy, compress)) / (2f * dvy);
            // This is the chain rule into world space. du/dx is +-1/extent depending on side and
            // dv/dy is -1/T, so these are dz/dx and dz/dy.
            float nxf = dz_du * (d.FromLeft ? 1f : -1f) / extent, nyf = -dz_dv / T;
            V3 N = new V3(-nxf, -nyf, 1f).Normalized;

            V3 V = new V3(0, 0, 1);
            V3 Lkey = new V3(-0.55f, 0.5f, 0.68f).Normalized; // back-left interior light, up
            V3 Lfill = new V3(0.6f, -0.1f, 0.8f).Normalized;  // cool wall bounce from the right

            // This is the gathering factor of FoldAmp without its height terms. It is floored so a
            // zero Depth still leaves the smoothing range nonzero.
            float depthScale = Math.Max(0.0001f, d.Depth * M.Pow(compress, 0.75f));
            // soft fold occlusion instead of hard bands: flat in the valleys, full in ridges
            float ao = 0.45f + 0.55f * M.Smooth(-depthScale, depthScale * 0.8f, z);
            float diff = 0.18f + 0.82f * Math.Max(0f, V3.Dot(N, Lkey)) + 0.25f * Math.Max(0f, V3.Dot(N, Lfill));

            // silk: anisotropic highlight running down the fold, not a round blob
            V3 Nv = new V3(N.X, N.Y * 0.22f, N.Z).Normalized;
            V3 H1 = (Lkey + V).Normalized, H2 = (Lfill + V).Normalized;
            // Nv has its vertical component cut to 0.22, so the highlight follows mostly the
            // across-fold slope and streaks down each fold. The middle lobe uses an exponent 0.12
            // times as sharp, adding a broad low sheen.
            float spec = M.Pow(Math.Max(0f, V3.Dot(Nv, H1)), d.Gloss) * 0.95f
                       + M.Pow(Math.Max(0f, V3.Dot(Nv, H1)), d.Gloss * 0.12f) * 0.2f   // broad satin sheen
                       + M.Pow(Math.Max(0f, V3.Dot(Nv, H2)), d.Gloss) * 0.35f;

            float fabric = 1f + 0.035f * (Noise.Fbm(new V3(x * 90f, y * 140f, d.Seed), d.Seed + 5, 2, 2f, 0.5f) - 0.5f);
            Col lit = d.Base * (diff * ao * d.Diffuse * fabric) + d.Sheen * (spec * (0.55f + 0.45f * ao));

            if (d.Opacity < 1f)
            {
                // the lit window reads through the translucent fabric, stronger where the fabric is open
                Col glow = room.Night ? Col.Hex("8FA9E0") : Col.Hex("FFF4DC");
                lit = lit + glow * (windowLight * (1f - d.Opacity) * 0.55f * (0.75f + 0.25f * ao));
                // In daylight, translucent panels also get a flat brightening that does not depend
                // on windowLight, so they read bright even over the wall.
                if (!room.Night) lit = lit + Col.Hex("FFFBF2") * (0.35f * (0.6f + 0.4f * ao));
            }

            // hem asymmetry: break the straight bottom with a slight lift so the floor
            // edge is not a ruler line
            if (v > 0.985f) lit = lit * 0.78f; else if (v < 0.02f) lit = lit * 1.06f;
            // anchors at the outer edge read as a stitched seam, not a shadow stripe
            lit = lit * (1f - 0.3f * M.Smooth(0.965f, 1f, u));

            float itemOpacity = d.Opacity;
            if (d.Embroidery)
            {
                // climbing vine with small eyelets down the panel, plus a scalloped
                // cut along the hem edge
                float xm = u * extent / wf;
                float band = Embroidery(xm, v, d.Seed);
                // This peaks at 1 where band is 0.5, so only the soft border of each thread is
                // shaded.
                float rim = M.Clamp01(band * (1f - band) * 4f);   // soft fold shading under threads
                lit = Col.Lerp(lit, Col.Hex("FFFFFF") * (0.75f + 0.45f * z * ao), band * 0.9f) * (1f - 0.28f * rim);
                // Embroidered areas move toward 0.95 opacity even on sheer panels.
                itemOpacity = M.Lerp(itemOpacity, 0.95f, band);
                float hemH = 0.992f - 0.006f * Math.Abs(M.Sin(u * extent / wf * 38f));
                // The hem line wavers between v 0.986 and 0.992. Below it the panel is cut and
                // nothing is composited.
                if (v > hemH) { color = lit; alpha = 0; return false; }
            }

            if (d.Lace > 0)
            {
                // lace motif mask; the panel's own rod and hem cut against the pattern
                float xm = u * extent / wf;
                // hm is in metres measured up from the hem, so lace row 0, the header band, sits
                // at the foot of every panel whatever its length.
                float hm = (1f - v) * (d.Top - d.Bottom);
                // Style 3 is web and 2 is floral. Any other value, including 1, falls to rosette.
                // The float overload floors metres times 64 texels.
                float cov = Lace(d.Lace, xm, hm);
                // Open lace cells drop out entirely, letting whatever is behind show.
                if (cov <= 0f) { color = lit; alpha = 0; return false; }
                // LaceAlpha maps coverage 1 to 0.97, net 0.42 to about 0.56, and 0.3 to about
                // 0.40. Any partial coverage from about 0.68 up is held at 0.9.
                itemOpacity = LaceAlpha(cov);
            }

            // ribbon tie at the ribbon tie-up height (straight-hang tie-backs wrap the whole panel instead)
            float tieHalf = d.RibbonBow ? 0.009f : 0.014f;
            // Ribbon bows get a narrower band, half-height 0.009 in v, than plain tie-backs at
            // 0.014.
            if (d.TieV >= 0 && Math.Abs(v - d.TieV) < tieHalf)
            {
                float t = 1f - Math.Abs(v - d.TieV) / tieHalf;
                // A plain tie-back has no ribbon colour of its own. Bases with luma under 0.3 get
                // a gold band; others get a near-black one.
                Col ribbon = d.RibbonBow
                    ? d.Ribbon
                    : (d.Base.Luma < 0.3f ? Col.Hex("C9A75E") : Col.Hex("1A1A1E"));
                // The band is brightest mid-panel and falls to zero at both edges.
                float band = M.Sin(M.Clamp01(u) * M.PI);
                lit = ribbon * (0.55f + 0.6f * M.Sqrt(t)) * (0.55f + 0.45f * band);
                itemOpacity = 1f;
            }

            color = lit;
            // Edges fade over eps either side of u 0 and 1, and across v 0.995 to 1.005 at the
            // floor.
            alpha = itemOpacity * M.Smooth(-eps, eps, u) * M.Smooth(1f + eps, 1f - eps, u)
                * M.Smooth(1.005f, 0.995f, v);       // floor line at the hem
            return true;
        }

        // ---------------- the diffuse pattern ----------------
        // Fabric texture: one repeat spans exactly 1 m across, so the pattern reads
        // at the same scale on every panel width.
        public static Image FabricTexture(string id, int rows)
        {
            const int texels = TexelsPerMeter;
            var img = new Image(texels, rows);
            for (int j = 0; j < rows; j++)
            {
                // Row 0 holds v near 1, the foot of the panel, so the scalloped voile hem falls in
                // the first rows.
                float v = 1f - (j + 0.5f) / rows;
                for (int i = 0; i < texels; i++)
                {
                    // Angle rather than x feeds the noise. At x 0 and x 1 the angle matches, so
                    // the first and last columns meet and the texture tiles across its width.
                    float x = (i + 0.5f) / texels, ang = x * 2f * M.PI;
                    // The seed lies in 0..996 and depends only on id.
                    int seed = Math.Abs(id.GetStableHashCode() % 997);
                    // turbulence: angular domain must wrap, so the noise surface is the
                    // circle in (cos, sin, height) space rather than a 1-D ring sample
                    float n1 = Noise.Fbm(new V3(M.Cos(ang) * 0.55f, M.Sin(ang) * 0.55f, v * 4f), seed, 3, 2f, 0.5f) - 0.5f;
                    float n2 = Noise.Fbm(new V3(M.Cos(ang) * 0.9f, M.Sin(ang) * 0.9f, 0.5f + v * 0.6f), seed + 7, 2, 2f, 0.5f);
                    bool grid = i % 4 == 0 || j % 4 == 0;   // woven thread grid
                    Col c; float a = 1f;
                    switch (id)
                    {
                        case "black_satin":
                        case "black_over_sheer":
                            c = Col.Hex("16151B") * (1f + n1 * 0.5f) + Col.Hex("34344A") * M.Smooth(0.55f, 0.75f, n2) * 0.8f;
                            if (grid) { c *= 0.82f; }
                            break;
                        case "white_satin":
                            c = Col.Hex("D6D0C4") * (1f + n1 * 0.16f + 0.10f * M.Smooth(0.6f, 0.8f, n2) - 0.08f * M.Smooth(0.35f, 0.15f, n2));
                            if (grid) { c *= 0.92f; }
                            break;
                        default:        // sheer: translucent cream with denser threads on the grid
                        {
                            c = Col.Hex("F4F0E8") * (1f + n1 * 0.06f);
                            a = 0.44f + n1 * 0.12f + (grid ? 0.14f : 0f);
                            if (id == "voile")
                            {
                                float tile = Embroidery(x * EmbroideryTile, v, 61);    // same designed tile as the embroidered panels
                                if (tile > 0.35f) { c = Col.Hex("FFFFFF") * (tile > 0.8f ? 1f : 0.88f); a = 1f; }
                                // scalloped cut at the panel foot
                                float hemH = 0.985f - 0.012f * Math.Abs(M.Sin(x * EmbroideryTile * 31.4f));
                                if (v > hemH) a = 0;
                            }
                            break;
                        }
                    }
                    img[i, j] = new Col(Quant(c.R), Quant(c.G), Quant(c.B), a);
                }
            }
            return img;
        }

        // Coverage in [0, 1] for a style and texel: 1 = fully covered, 0 = open,
        // (0, 1) is a partially covered net thread.
        public static float Lace(int style, float xm, float hm) =>
            Lace(style, (int)Math.Floor(xm * LaceTexelsPerMeter), (int)Math.Floor(hm * LaceTexelsPerMeter));
        // integer texel coordinates, so seams can ask for +-1 by texels and always meet
        public static float Lace(int style, int tx, int ty)
            => style == 3 ? WebLace(tx, ty) : style == 2 ? FloralLace(tx, ty) : RosetteLace(tx, ty);

        // full coverage is a near-opaque fill; partial coverage is capped below it
        public static float LaceAlpha(float cov) => cov >= 1f ? 0.97f : Math.Min(0.9f, cov * 1.33f);

        // Rosette lace: encircled rosettes with six leaves, a scalloped header band
        // with a corded edge, and a sparse net ground. One tile is 32 texels on
        // each side.
        public static float RosetteLace(int tx, int ty)
        {
            if (ty < 0) return 0f;
            // Rosette tiles are 32 texels, half a metre at the lace resolution. Its scallops
            // repeat every FloralHem texels instead.
            const int W = LaceTexelsPerMeter / 2;
            const int hem = 12;       // header band atop the pattern
            if (ty < hem)
            {
                // Rows 8 to 11 are solid cord, except that row 9 opens every fourth texel.
                if (ty >= 8) return ty == 9 && Mod(tx, 4) == 0 ? 0f : 1f;   // corded band
                float t = Mod(tx, FloralHem) - 7.5f;
                // The scallop cut is 0 at the middle of each 16-texel repeat and about 4.25 deep
                // at its ends.
                float head = 8f - 8f * (float)Math.Sqrt(Math.Max(0f, 1f - t * t / 72f));   // scallop
                float dy = ty + 0.5f;
                if (dy < head) return 0f;
                if (dy < head + 2f) return 1f;
                return ((tx + ty) & 3) == 0 ? 0.3f : 0f;
            }

            int r = (ty - hem) / W;
            // Odd rows shift by half a tile. Subtracting 15.5 puts the rosette centre between
            // texels so it stays symmetric.
            float x = Mod(tx + (r % 2 == 1 ? W / 2 : 0), W) - (W - 1) / 2f, y = Mod(ty - hem, W) - (W - 1) / 2f;
            float rr = (float)Math.Sqrt(x * x + y * y); double ang = Math.Atan2(y, x);
            // The eye is open under radius 1.6, with a solid ring out to 3.
            if (rr < 3)
            {
                if (rr < 1.6f) return 0f;
                return 1f;
            }
            // Leaves run from radius 3.5 to 11.5 along six directions 60 degrees apart, with
            // half-width up to 3.6. Only the outline and a short midrib are filled.
            for (int k = 0; k < 6; k++)   // six leaves round the rosette
            {
                double a = k * Math.PI / 3 + Math.PI / 6;
                float u = (float)Math.Cos(a), v = (float)Math.Sin(a);
                float pd = x * u + y * v, pc = -x * v + y * u;
                if (pd < 3.5f || pd > 11.5f) continue;
                float f = (pd - 3.5f) / (11.5f - 3.5f), env = 3.6f * (float)Math.Sin(Math.PI * Math.Pow(f, 0.75));
                float dist = Math.Abs(pc);
                if (dist < env)
                {
                    if (dist > env - 1.3f || (dist < 0.5f && f > 0.2f && f < 0.8f)) return 1f;
                    return 0f;
                }
            }
            // A beaded ring of sixteen beads; the picots just outside it sit on the bead peaks.
            if (rr >= 12.5f && rr < 14.2f)
            {
                if (Math.Cos(ang * 16) > -0.3) return 1f;
                return 0f;
            }
            if (rr >= 14.2f && rr < 15.4f && Math.Cos(ang * 16) > 0.75) return 1f;
            // Everything else inside the circle stays open, so the net only fills the tile
            // corners.
            if (rr < 15.5f) return 0f;
            if (Mod(tx + ty, 6) != 0 && Mod(tx - ty, 6) != 0) return 0f;   // diagonal net ground
            return 0.3f;
        }

        /// <summary>
        /// The result is always in [0, m), also for negative a: Mod(-1, 4) is 3 where plain % gives
        /// -1. Seams ask for texels left of 0.
        /// </summary>
        static int Mod(int a, int m) => ((a % m) + m) % m;

        // Floral lace: roses, florets, leaves and scrolls over a honeycomb ground
        // net.  One tile is 64 texels on each side and shapes crossing one edge
        // re-enter the opposite one.
        public static float FloralLace(int tx, int ty)
        {
            if (ty < 0) return 0f;
            if (ty < FloralHem) return FloralHemRow(tx, ty);
            const int W = FloralTile, hem = FloralHem;
            int rp = (ty - hem) / W;
            // The +0.5 samples texel centres, and odd rows shift half a tile.
            float x = Mod(tx + (rp % 2 == 1 ? W / 2 : 0), W) + 0.5f, y = Mod(ty - hem, W) + 0.5f;
            // The first hit wins, in the order roses, florets, leaves, scrolls, then net. A zero
            // from a motif's own opening still ends the search, so holes inside a motif stay open
            // instead of showing net.
            foreach (var ros in Roses) if (Rose(x, y, ros.X, ros.Y, ros.R) is float h) return h;
            foreach (var fl in Flowers) if (Flower(x, y, fl.X, fl.Y, fl.R) is float h) return h;
            foreach (var lf in Leaves) if (LeafShape(x, y, lf.X, lf.Y, lf.Ang, lf.Len, lf.Wd) is float h) return h;
            foreach (var sc in Scrolls) if (Scroll(x, y, sc.X, sc.Y, sc.S, sc.Rot, sc.Flip)) return 1f;
            return HoneycombNet(tx, ty);
        }

        // header band with scallops along its top edge and a corded lower edge,
        // with a floret under each scallop
        static float FloralHemRow(int tx, int ty)
        {
            const int H = FloralHem;   // 16 texels: one band tile
            float x = Mod(tx, H) - 7.5f;
            float head = ty + 0.5f;   // header bottom; scallops rise above the upper edge
            // Scallops are half-ellipses 16 wide and up to 6 deep. Rows 14 and 15 form the cord,
            // with every third texel of row 14 left open.
            float scal = 6f - 6f * (float)Math.Sqrt(Math.Max(0f, 1f - x * x / (8f * 8f)));
            if (head < scal) return 0f;
            if (head < scal + 1.6f || ty >= H - 2) return ty == H - 2 && Mod(tx, 3) == 1 ? 0f : 1f;
            // A floret of radius 3.6 is centred under each scallop.
            if (Flower(Mod(tx, H) + 0.5f, head, 8f, 7.5f, 3.6f) is float f) return f;
            return HoneycombNet(tx, ty);
        }

        // loose ground net: a threaded honeycomb
        static float HoneycombNet(int tx, int ty)
        {
            int row = (int)Math.Floor(ty / 3.0);
            // Each three-row band shifts one column, so the openings stagger.
            int col = Mod(tx + Mod(row, 3), 3);
            if (Mod(ty, 3) == 0 || col == 0) return 0.42f;     // net threads are pale
            return 0f;
        }

        // torus wrap: a shape whose centre falls just outside the tile contributes its
        // far end, so seam crossings are exact in plan AND in elevation
        static void Wrap(float x, float y, float cx, float cy, out float dx, out float dy)
        {
            const int W = FloralTile;
            dx = x - cx; dy = y - cy;
            // This picks the nearest periodic copy of the centre, so dx and dy end in [-32, 32].
            // For example, x 2 against cx 62 gives dx -60, which is moved back one tile to 4.
            dx -= W * (float)Math.Round(dx / W); dy -= W * (float)Math.Round(dy / W);
        }

        // Five petals with sawtooth edges: the carnation-like flower filling
        // the big loose scroll eyes of this design.
        static float? Rose(float x, float y, float cx, float cy, float rad)
        {
            Wrap(x, y, cx, cy, out float dx, out float dy);
            float r = (float)Math.Sqrt(dx * dx + dy * dy); double ang = Math.Atan2(dy, dx);
            // The five petals bulge 1.3 either side of rad. Adding cx turns each rose to a
            // different angle.
            float env = rad + 1.3f * (float)Math.Cos(5 * ang + cx);     // five petals, fixed orientation
            if (r > env) return null;
            if (r < 1.2f) return 0f;                                   // bare open centre
            // frac is the position within the current petal's sector; 0.5 is its middle, where the
            // crease is cut.
            double frac = (5 * (ang + Math.PI) / (2 * Math.PI) + cx * 0.1) % 1;
            if (r > rad * 0.62f && Math.Abs(frac - 0.5) < 0.05) return 0f;   // central petal crease
            if (r > env - 1.5f) return 1f;
            if (r < rad * 0.62f)
            {
                // s mixes radius with angle, so the open stripes wind as a spiral instead of
                // forming closed rings.
                double s = (r - 1.2) / (rad * 0.24) - (ang + Math.PI) / (2 * Math.PI);
                return (s - Math.Floor(s) < 0.16) ? 0f : 1f;           // sharp sawtooth staircase
            }
            return Math.Abs(r - rad * 0.78f) < 0.6f && Math.Cos(10 * ang) > 0.6 ? 0f : 1f;   // rectified zigzag
        }

        // Five-lobed floret with an open centre.
        static float? Flower(float x, float y, float cx, float cy, float rad)
        {
            Wrap(x, y, cx, cy, out float dx, out float dy);
            float r = (float)Math.Sqrt(dx * dx + dy * dy); double ang = Math.Atan2(dy, dx);
            // |cos(2.5 ang)| has five peaks per turn, so the edge swells from 0.62 rad to rad at
            // each lobe.
            if (r > rad * (0.62f + 0.38f * (float)Math.Abs(Math.Cos(2.5 * ang)))) return null;
            return r < 1.1f ? 0f : 1f;
        }

        static float? LeafShape(float x, float y, float cx, float cy, float angDeg, float len, float w)
        {
            Wrap(x, y, cx, cy, out float lx0, out float ly0);
            double ra = angDeg * Math.PI / 180;
            // a runs along the leaf from its base at (cx, cy), and b runs across it.
            float a = (float)(lx0 * Math.Cos(ra) + ly0 * Math.Sin(ra));
            float b = (float)(-lx0 * Math.Sin(ra) + ly0 * Math.Cos(ra));
            if (a < 0 || a > len) return null;
            float f = a / len;
            float width = w * (float)Math.Pow(Math.Sin(Math.PI * f), .75) * (1 - .25f * f);
            // This is the distance from a midrib that bows 0.9 texels sideways. The rib is left
            // open between 20 and 70 percent of the length.
            float dist = Math.Abs(b - .9f * (float)Math.Sin(Math.PI * f));
            if (dist > width) return null;
            return dist < .5f && f > .2f && f < .7f ? 0f : 1f;
        }

        static bool Scroll(float x, float y, float cx, float cy, float scale, float rot, bool flip)
        {
            Wrap(x, y, cx, cy, out float px, out float py);   // wrap first, flip after, so a mirrored scroll still seams exactly
            if (flip) px = -px;
            float r = (float)Math.Sqrt(px * px + py * py);
            // The outermost centreline, 0.85 * scale * 3.4 pi, is about 9.1 * scale, so this bound
            // rejects a pixel before any trig.
            if (r > 11 * scale + 2) return false;
            if (r < 1.3f * scale + .4f) return true;
            double theta = Math.Atan2(py, px) - rot;
            theta -= 2 * Math.PI * Math.Floor(theta / (2 * Math.PI));
            for (int t = 0; t < 3; t++)
            {
                double th = theta + 2 * Math.PI * t;
                if (th < 1.2 || th > 3.4 * Math.PI) continue;
                // The arm's radius grows 0.85 * scale per radian and its stroke thickens with
                // angle. Up to three turns are tried.
                float rc = (float)(.85 * scale * th);
                if (Math.Abs(r - rc) < .55f + .07f * (float)th * scale) return true;
            }
            return false;
        }

        // Web lace: radial webs with spiders over an open ground, under a
        // scalloped hem band.  tx is the integer texel column, so seams can ask
        // for +-1 texels and still meet exactly.
        public static float WebLace(int tx, int ty)
        {
            if (ty < 0) return 0f;
            const int W = FloralTile, hem = FloralHem;
            if (ty < hem) return WebHem(tx, ty);
            int rp = (ty - hem) / W;
            float x = Mod(tx + (rp % 2 == 1 ? W / 2 : 0), W) + 0.5f, y = Mod(ty - hem, W) + 0.5f;
            // two spiders, one hanging from a thread
            if (Spider(x, y, 41, 23, 0.9f)) return 1f;
            // Spiders are tested before the webs so they draw over them. This style returns only 0
            // or 1, never net.
            if (Spider(x, y, 0, 12, 0.8f)) return 1f;
            Wrap(x, y, 0f, 12f, out float ax, out float ay);
            // The hanging thread runs straight, from 2 to 12 texels off the second spider's
            // centre.
            if (Math.Abs(ax) < 0.6f && ay > 2f && ay < 12f) return 1f;
            // webs, twisted against the tile for variety
            if (Web(x, y, 32, 33, 23, 9, 4.2f, 0.2f)) return 1f;
            if (Web(x, y, 0, 34, 9f, 7, 3.6f, 1.1f)) return 1f;
            return 0f;
        }

        // Web: radial spokes, a solid hub, and rings between the spokes that sag
        // toward the middle of each gap.  Torus-wrapped, so seams meet exactly.
        static bool Web(float x, float y, float cx, float cy, float rad, int spokes, float spacing, float twist)
        {
            Wrap(x, y, cx, cy, out float dx, out float dy);
            float r = (float)Math.Sqrt(dx * dx + dy * dy);
            if (r > rad + .6f) return false;
            if (r < 1.8f) return true;
            double da = 2 * Math.PI / spokes;
            double th = Math.Atan2(dy, dx) + twist;
            double off = th - da * Math.Floor(th / da);
            double d = Math.Min(off, da - off);
            // Spokes have a half-width of 0.5 texels and stop at rad.
            if (r * Math.Sin(d) < .5 && r < rad) return true;
            // polygonal rings concentric with the hub
            double phi = off - da / 2, s = Math.Cos(phi) / Math.Cos(da / 2);
            // r*cos(phi) is constant along a straight chord between two spokes, so rr is the
            // radius of the polygon through this point. On a spoke it equals r.
            double rr = r * s;
            // This adds a bulge that is zero on the spokes and largest mid-gap, and it grows with
            // rr, so the outer rings sag more.
            double wph = phi / (da / 2); rr += .12 * rr / rad * spacing * 2.2 * (1 - wph * wph);
            if (rr < 4.5 || rr > rad - .5) return false;
            // There is one ring every spacing texels, each about 0.8 texels thick counting the
            // wrap of pos.
            double pos = rr % spacing;
            return pos < .7 || pos > spacing - .1;
        }

        // small spider: a round body, head dome, eight radiating legs
        static bool Spider(float x, float y, float cx, float cy, float s)
        {
            Wrap(x, y, cx, cy, out float dx0, out float dy0);
            float dx = dx0 / s, dy = dy0 / s;
            if (Math.Abs(dx) > 7.5f || Math.Abs(dy) > 7f) return false;
            // The body is a circle of radius 2.7 below and the head a circle of 1.6 above, in
            // spider units.
            if (dx * dx + (dy + 2.2f) * (dy + 2.2f) < 2.7f * 2.7f || dx * dx + (dy - 1.4f) * (dy - 1.4f) < 1.6f * 1.6f) return true;
            float ax = Math.Abs(dx);
            for (int leg = 0; leg < 4; leg++)
            {
                float outY = 1.6f - leg * 1.1f;   // legs fan out from one point per side
                float dir = leg < 2 ? 1f : -1f;
                float knee = 4.2f;
                // Legs mirror on |dx|. Each runs shallow to a knee at 4.2, then climbs 1.3 per
                // unit.
                float yLine = ax < knee ? outY + (ax - 1.2f) * 0.35f * dir : outY + (knee - 1.2f) * 0.35f * dir + (ax - knee) * 1.3f * dir;
                if (ax > 1.2f && ax < 7f && Math.Abs(dy - yLine) < 0.55f) return true;
            }
            return false;
        }

        // a run of scallops above a corded band, with a small radial web
        // under each scallop
        static float WebHem(int tx, int ty)
        {
            const int hem = FloralHem;
            float x = Mod(tx, hem) - 7.5f;   // one motif per 16 texels
            float arc = ty + 0.5f;
            float bell = 6f - 6f * (float)Math.Sqrt(Math.Max(0f, 1f - x * x / (8f * 8f)));
            if (arc < bell) return 0f;       // open between the scallops
            if (arc < bell + 1.4f || ty >= hem - 2)
                return ty == hem - 2 && Mod(tx, 3) == 1 ? 0f : 1f;   // scallop edge and corded band
            // Spokes and rings centre on the cord row and fan up into each scallop.
            float dx = x, dy = hem - 2f - arc, d = (float)Math.Sqrt(dx * dx + dy * dy);
            // This folds the angle into one tenth of a turn, measured from the nearest spoke.
            double a = Math.Abs((Math.Atan2(dy, dx) + Math.PI / 10) % (2 * Math.PI / 10) - Math.PI / 10);
            if (d * Math.Sin(a) < 0.55) return 1f;           // ten radial spokes
            if (Math.Abs(d - 5f) < 0.5f || Math.Abs(d - 9f) < 0.5f) return 1f;   // mesh rings
            return 0f;
        }

        // the shared lace preview: the coverage mask on the material's opaque tone
        // around open light; pass 1:1 texels for the full repeat, or the crisper
        // motif scale for a tile.
        public static Image LaceSwatch(int style, int texW, int texH, int scale)
        {
            var img = new Image(texW * scale, texH * scale);
            for (int j = 0; j < texH; j++)
                for (int i = 0; i < texW; i++)
                {
                    float a = LaceAlpha(Lace(style, i, j));
                    Col ground = Col.Lerp(Col.Hex("F2EFEA"), Col.Hex("0E0D10"), a);
                    for (int u = 0; u < scale; u++)
                        for (int v = 0; v < scale; v++)
                            img[i * scale + v, (texH - 1 - j) * scale + u] = ground;
                }
            return img;
        }

        /// <summary>
        /// Rounds to 25 levels, multiples of 1/24. For example, 0.5 stays 0.5 and 0.3 becomes 7/24.
        /// </summary>
        static float Quant(float v) => (float)Math.Round(M.Clamp01(v) * 24f) / 24f;

        // Embroidered motifs in UV space: wavy chain-stitch columns with eyelets
        // alternating on either side, repeating once per metre so every tile
        // boundary meets.
        public static float Embroidery(float xm, float v, int seed)
        {
            // This wraps xm into [0, 1), negative values included.
            xm = ((xm % 1f) + 1f) % 1f;
            // Nothing is stitched above v 0.55.
            float band = M.Smooth(0.55f, 0.72f, v);         // embroidery fades in down the panel
            if (band <= 0f) return 0f;
            int k = (int)Math.Floor(xm / 0.2f);             // column spacing 20 cm
            float best = 0f;
            // A column's eyelets reach about 0.056 past its centre before jitter and wobble, so
            // the neighbouring columns must be tested too.
            for (int c = k - 1; c <= k + 1; c++)            // overlap so spray shapes cross cleanly
            {
                // Columns c and c+5 share the same jitter, so the pattern repeats every metre. At
                // xm near 1, c = 5 draws column 0 shifted by exactly 1 m, which makes the wrap
                // meet.
                int cc = ((c % 5) + 5) % 5;
                float centre = (Noise.Fbm(new V3(cc * 1.7f, 0.3f, seed), seed + 3, 2, 2f, 0.5f) - 0.5f) * 0.06f;
                float x0 = c * 0.2f + 0.1f + centre + 0.025f * M.Sin(v * 28f + cc * 2.1f);
                float dist = Math.Abs(xm - x0);
                float line = M.Smooth(0.0035f, 0.0015f, dist);   // chain-stitch column
                // Eyelets come every 0.045 of panel height, alternating sides of the column.
                int iy = (int)Math.Floor(v / 0.045f);             // eyelet pitch
                float lobe = (iy & 1) == 0 ? 1f : -1f;            // offset lobes down the column
                float ly = (iy + 0.5f) * 0.045f;
                float ex = x0 + lobe * 0.026f, ey = (xm - ex) / 0.03f, ez = (v - ly) / 0.011f;
                float tilt = lobe * 0.75f;
                float rx = ey * M.Cos(tilt) - ez * M.Sin(tilt), ry = ey * M.Sin(tilt) + ez * M.Cos(tilt);
                float eyelet = M.Smooth(1f, 0.55f, rx * rx + ry * ry * 2.2f + 0.35f * rx);
                float hole = M.Smooth(0.08f, 0.02f, Math.Abs(ry)) * eyelet * 0.35f;   // dark punched centre
                best = Math.Max(best, Math.Max(line, eyelet - hole));
            }
            // Stitching brightens by up to 15 percent toward the hem.
            return best * band * (0.85f + 0.15f * M.Smooth(0.8f, 1f, v));
        }

        // Ribbon bow: two looped bows spanning most of the hang over a central knot.
        static Col Bow(Drape d, Col c, float x, float y)
        {
            float left, extent; Span(d, d.TieV, out left, out extent);
            float cx = left + extent * 0.5f, cy = d.Top - d.TieV * (d.Top - d.Bottom);
            Col r = d.Ribbon;
            // two ribbon tails, each a stroke from the knot to a notched tip
            // reaching down across the panel, narrowing toward the end
            for (int i = 0; i < 2; i++)
            {
                float tx = cx + (i == 0 ? -0.07f : 0.05f), ty = cy - (i == 0 ? 0.62f : 0.5f);
                float vx = tx - cx, vy = ty - cy, vv = vx * vx + vy * vy;
                // This projects onto the tail segment, clamped, so s is 0 at the knot and 1 at the
                // tip.
                float s = M.Clamp01(((x - cx) * vx + (y - cy) * vy) / vv);
                float gx = cx + vx * s, gy = cy + vy * s;
                float dist = M.Sqrt((x - gx) * (x - gx) + (y - gy) * (y - gy));
                float width = 0.024f * (1f - 0.15f * s);
                // A V-shaped cut in the last 3 percent of the tail, growing to full width at the
                // tip.
                bool notch = s > 0.97f && dist < width * (s - 0.97f) / 0.03f;
                if (dist < width && !notch)
                {
                    float loopFold = 0.75f + 0.25f * M.Sin(s * 9f + i);
                    c = r * (0.55f + 0.45f * loopFold) * (1f - 0.25f * (dist / width));
                }
            }
            // wing loops at the knot
            for (int sgn = -1; sgn <= 1; sgn += 2)
            {
                float tx = (x - (cx + sgn * 0.085f)) / 0.085f, ty = (y - (cy + 0.02f)) / 0.05f;
                float rr = M.Sqrt(tx * tx + ty * ty);
                if (Math.Abs(rr - 0.78f) < 0.30f) { float ann = 0.65f + 0.35f * M.Sin((rr - 0.48f) / 0.6f * M.PI); c = r * ann * (ty > 0 ? 1.05f : 0.85f); }
            }
            // knot
            float kk = M.Sqrt((x - cx) * (x - cx) / 0.0009f + (y - cy) * (y - cy) / 0.0011f);
            // The elliptic knot is about 3 cm by 3.3 cm. It is tested last, so it covers the tails
            // and loops.
            if (kk < 1f) c = r * (0.7f + 0.35f * M.Sqrt(1f - kk));
            return c;
        }

        static Col Background(Room room, float x, float y, out float windowLight)
        {
            windowLight = 0;
            bool inWin = x > WinX0 && x < WinX1 && y > WinY0 && y < WinY1;
            // Boards are 0.45 m wide in rows 0.09 m tall, and alternate rows shift half a board.
            if (y < 0.28f)
            {
                // cornice moulding: staggered wooden boards
                float band = (float)Math.Floor(x / 0.45 + (Math.Floor(y / 0.09) % 2) * 0.5);
                float grain = Noise.Fbm(new V3(x * 12, y * 40, band), 3, 3, 2f, 0.5f);
                Col baseWood = room.Bright
                    ? Col.Lerp(Col.Hex("6B4A2E"), Col.Hex("A57A4F"), grain)
                    : Col.Lerp(Col.Hex("1E140D"), Col.Hex("3D2A1B"), grain);
                // Shading darkens within 12 mm of each board's left joint, by up to half.
                float grove = M.Smooth(0.012f, 0f, (float)(Math.Abs((x / 0.45 + (Math.Floor(y / 0.09) % 2) * 0.5) % 1.0) * 0.45));
                return baseWood * (0.6f + 0.4f * (y / 0.28f)) * (1f - 0.5f * grove);
            }
            if (inWin)
            {
                if (x < WinX0 + 0.07f || x > WinX1 - 0.07f || y < WinY0 + 0.07f || y > WinY1 - 0.07f
                    || Math.Abs(x - (WinX0 + WinX1) / 2f) < 0.028f || Math.Abs(y - (WinY0 + WinY1) / 2f) < 0.028f)
                { return room.Bright ? Col.Hex("E8E2D6") : Col.Hex("24170E"); }   // woodwork muntin
                // Only open glass sets windowLight. Frame, bars, wall and cornice leave it 0, so
                // curtains glow only in front of the panes.
                windowLight = 1f;
                float v = (y - WinY0) / (WinY1 - WinY0);
                if (room.Night)
                {
                    Col sky = Col.Lerp(Col.Hex("10204A"), Col.Hex("050A1C"), v);
                    float stars = Noise.Fbm(new V3(x * 60, y * 60, 2), 9, 1, 2, .5f);
                    Col c = sky + new Col(1, 1, 1) * M.Smooth(0.86f, 0.9f, stars) * 0.9f;
                    // moon glow
                    float md = M.Sqrt((x - 2.45f) * (x - 2.45f) + (y - 2.2f) * (y - 2.2f));
                    return c + Col.Hex("DDE6FF") * (M.Smooth(0.09f, 0.08f, md) * 1.4f + (float)Math.Exp(-md * 7) * 0.35f);
                }
                // The 1.3 gain pushes the sky above 1, into Tone's shoulder.
                return Col.Lerp(Col.Hex("F2E8D2"), Col.Hex("8EC0EA"), v) * 1.3f;
            }
            // surrounding room: striped wallpaper, gently toned by distance
            float stripe = 0.27f;
            // Wallpaper stripes run in bands 0.27 m tall along y.
            float sx = y % stripe / stripe;
            float profile = M.Pow(M.Sin(sx * M.PI), 0.6f);          // bulged stripe
            float fn = Noise.Fbm(new V3(x * 3f, (float)Math.Floor(y / stripe) * 7.1f, sx * 2f), 4, 4, 2f, 0.5f);
            Col wp = room.Bright
                ? Col.Lerp(Col.Hex("A8987F"), Col.Hex("EDE4D3"), profile * (0.6f + 0.4f * fn))
                : Col.Lerp(Col.Hex("1C120B"), Col.Hex("5A3E27"), profile * (0.55f + 0.45f * fn));
            // vague glow from the window region
            float dx2 = Math.Max(0, Math.Max(WinX0 - x, x - WinX1)), dy2 = Math.Max(0, Math.Max(WinY0 - y, y - WinY1));
            // The glow falls with distance from the window rectangle: 0.35 at its edge and about
            // 0.08 at 0.5 m.
            float glow = (float)Math.Exp(-M.Sqrt(dx2 * dx2 + dy2 * dy2) * 3f) * 0.35f;
            Col glowCol = room.Night ? Col.Hex("3A4C7A") : Col.Hex("FFE9C4");
            // The side gain runs from 1.15 at x 0 down to 0.8 at x 4.
            return (wp + glowCol * glow) * (0.8f + 0.35f * M.Smooth(WX, 0f, x));
        }

        static Col Rod(Col c, float x, float y)
        {
            // curtain rod: dark rod across the top with two brass finials
            if (x > 0.18f && x < WX - 0.18f && Math.Abs(y - 2.755f) < 0.022f)
            {
                // The rod is 44 mm thick and centred at y 2.755. r is the cylinder's surface
                // height, and the sign of t picks the lit side.
                float t = (y - 2.755f) / 0.022f, r = M.Sqrt(1 - t * t);
                return Col.Hex("2B2620") * (0.4f + 0.8f * r) + new Col(1f, 0.9f, 0.7f) * (float)Math.Pow(r, 18) * (t > 0 ? 0.9f : 0.2f);
            }
            // Finials are tested after the rod, which wins where both overlap.
            foreach (float fx in new[] { 0.16f, WX - 0.16f })
            {
                float rr = M.Sqrt((x - fx) * (x - fx) + (y - 2.755f) * (y - 2.755f));
                if (rr < 0.05f) { float b = M.Sqrt(1 - rr / 0.05f * (rr / 0.05f)); return Col.Hex("8C6A3A") * (0.35f + 0.7f * b) + new Col(1, 0.95f, 0.8f) * (float)Math.Pow(b, 12) * 0.8f; }
            }
            return c;
        }

        /// <summary>
        /// Motif tables are in floral-tile texels, with radii also in texels.
        /// </summary>
        static readonly (float X, float Y, float R)[] Roses =
        {
            (17f, 45f, 10f),
            (49f, 13f, 9f),
        };

        static readonly (float X, float Y, float R)[] Flowers =
        {
            (50f, 41f, 4.8f),
            (34f, 28f, 4.2f),
            (4f, 20f, 4.2f),
            (31f, 61f, 4.4f),
            (62f, 33f, 3.6f),
        };

        /// <summary>
        /// Ang is in degrees; Len and Wd are in texels.
        /// </summary>
        static readonly (float X, float Y, float Ang, float Len, float Wd)[] Leaves =
        {
            (26f, 40f, 15f, 15f, 6f),
            (9f, 53f, 135f, 14f, 5.6f),
            (20f, 34f, -75f, 12f, 5.2f),
            (10f, 38f, 215f, 11f, 4.8f),
            (40f, 9f, 195f, 14f, 5.6f),
            (57f, 21f, 55f, 13f, 5.2f),
            (54f, 4f, -25f, 12f, 5f),
            (44f, 22f, 120f, 11f, 4.8f),
            (40f, 50f, 70f, 12f, 5f),
            (2f, 6f, 30f, 11f, 4.8f),
        };

        /// <summary>
        /// S scales the spiral, and Rot is in radians.
        /// </summary>
        static readonly (float X, float Y, float S, float Rot, bool Flip)[] Scrolls =
        {
            (42f, 36f, 0.9f, 0.3f, false),
            (25f, 13f, 0.85f, 2.2f, true),
            (60f, 55f, 0.8f, 4.1f, false),
        };
    }
}
