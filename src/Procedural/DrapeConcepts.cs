/*
 * Builds arrays of Drape settings and renders them through DrapeRender.Render under a Room
 * lighting setup, for a named concept gallery and for single icons. Every drape set starts from
 * Pair, which makes a left and a right drape sharing one look. Concat stacks two such pairs into
 * one array. Voile and LaceIcon take a fresh pair and set extra properties on both drapes before
 * rendering.
 */
using RenrerenCosmos.Procedural;

namespace DalraLia.Procedural
{
	/// <summary>
	/// Concept drapes rendered as named images and as icons.
	/// </summary>
	public static class DrapeConcepts
	{
		private static readonly Col BlackBase = Col.Hex("0D0C10");
		private static readonly Col BlackSheen = new Col(0.78f, 0.80f, 0.90f, 1f);
		private static readonly Col WhiteBase = Col.Hex("EDE8E0");
		private static readonly Col WhiteSheen = new Col(1f, 0.97f, 0.9f);

		/// <summary>
		/// Yields 14 entries: drape renders at w×h, plus two lace swatches that ignore w and h and
		/// always render at 128×96.
		/// </summary>
		public static (string name, Image img)[] All(int w, int h) => new[]
		{
			("drapes_1_black_satin_closed", DrapeRender.Render(w, h, new Room { Night = true },
				Pair(BlackBase, BlackSheen, 75f, 1.0f, 1.78f, -1f, 1f, 7f, 0.12f, 11, 1f))),
			("drapes_2_black_satin_over_white_sheer", DrapeRender.Render(w, h, new Room { Night = true },
				Concat(Pair(WhiteBase, WhiteSheen, 30f, 0.85f, 1.78f, -1f, 1f, 9f, 0.07f, 21, 0.5f), Pair(BlackBase, BlackSheen, 75f, 1f, 1.25f, 0.56f, 0.4f, 6, 0.13f, 31, 1f)))),
			("drapes_3_white_satin_tied_back", DrapeRender.Render(w, h, new Room { Night = false },
				Pair(WhiteBase, WhiteSheen, 45f, 0.92f, 1.3f, 0.52f, 0.42f, 6.5f, 0.12f, 41, 1f))),
			("drapes_4_white_satin_closed_moonlight", DrapeRender.Render(w, h, new Room { Night = true },
				Pair(Col.Hex("E4E0DA"), WhiteSheen, 50f, 0.75f, 1.78f, -1f, 1f, 8f, 0.12f, 51, 0.88f))),
			("drapes_5_embroidered_voile_ribbon_ties", DrapeRender.Render(w, h, new Room { Night = false, Bright = true }, Voile())),
			("drapes_6_red_satin", DyedIcon(Col.Hex("9E1214"), 55f, w, h)),
			("drapes_7_burgundy_velvet", DyedIcon(Col.Hex("540B16"), 12f, w, h)),
			("drapes_8_royal_blue_satin", DyedIcon(Col.Hex("1A308C"), 55f, w, h)),
			("drapes_9_forest_green_satin", DyedIcon(Col.Hex("144F26"), 55f, w, h)),
			("drapes_10_black_lace", LaceIcon(1, w, h)),
			("drapes_11_black_floral_lace", LaceIcon(2, w, h)),
			("lace_swatch_floral", DrapeRender.LaceSwatch(2, 128, 96, 6)),
			("drapes_12_spider_web_lace", LaceIcon(3, w, h)),
			("lace_swatch_web", DrapeRender.LaceSwatch(3, 128, 96, 6))
		};

		/// <summary>
		/// Renders a square s×s icon. Any id not matched, including null, falls through to the
		/// embroidered voile.
		/// </summary>
		public static Image Icon(string id, int s)
		{
			switch (id)
			{
				case "black_satin": return DrapeRender.Render(s, s, new Room { Night = true }, Pair(BlackBase, BlackSheen, 75f, 1f, 1.78f, -1f, 1f, 5f, 0.12f, 11, 1f));
				case "white_satin": return DrapeRender.Render(s, s, new Room { Night = false }, Pair(WhiteBase, WhiteSheen, 45f, 0.92f, 1.3f, 0.52f, 0.42f, 4.5f, 0.12f, 41, 1f));
				case "white_sheer": return DrapeRender.Render(s, s, new Room { Night = false, Bright = true }, Pair(Col.Hex("F6F3EC"), WhiteSheen, 25f, 0.95f, 1.78f, -1f, 1f, 6f, 0.08f, 21, 0.5f));
				case "black_over_sheer": return DrapeRender.Render(s, s, new Room { Night = true }, Concat(Pair(WhiteBase, WhiteSheen, 30f, 0.85f, 1.78f, -1f, 1f, 6f, 0.07f, 21, 0.5f), Pair(BlackBase, BlackSheen, 75f, 1f, 1.25f, 0.56f, 0.4f, 4, 0.13f, 31, 1f)));
				default: return DrapeRender.Render(s, s, new Room { Night = false, Bright = true }, Voile());
			}
		}

		public static Image DyedIcon(Col dye, float gloss, int s) => DyedIcon(dye, gloss, s, s);

		/// <summary>
		/// Derives the sheen by moving the dye 55% toward a warm white. Gloss above 40 keeps that
		/// sheen at full strength, and lower gloss scales it by 0.4. So the satins at gloss 55 get
		/// a bright highlight, while the burgundy velvet at gloss 12 gets a dim one.
		/// </summary>
		public static Image DyedIcon(Col dye, float gloss, int w, int h)
			=> DrapeRender.Render(w, h, new Room { Night = false },
				Pair(dye, Col.Lerp(dye, Col.Hex("FFF6E8"), 0.55f) * (gloss > 40 ? 1f : 0.4f), gloss, 0.95f, 1.3f, 0.52f, 0.42f, 4.5f, 0.12f, 71, 1f));

		public static Image LaceIcon(int style, int s) => LaceIcon(style, s, s);

		public static Image LaceIcon(int style, int w, int h)
		{
			// Both lace drapes share one dark base and grey sheen, so only the style number
			// changes between the lace icons.
			var pair = Pair(Col.Hex("141218"), new Col(0.5f, 0.5f, 0.55f), 40f, 1f, 1.78f, -1f, 1f, 5f, 0.07f, 81, 1f);
			// The style is set on each element, so both the left and the right drape carry the
			// same lace.
			foreach (var d in pair)
			{
				d.Lace = style;
			}

			return DrapeRender.Render(w, h, new Room { Night = false, Bright = true }, pair);
		}

		private static Drape[] Voile()
		{
			// Seed 61 gives the drapes seeds 61 and 62, which are apart from the other concepts'
			// seeds.
			var pair = Pair(Col.Hex("F6F3EC"), new Col(1f, 0.98f, 0.94f), 22f, 0.95f, 1.32f, 0.58f, 0.36f, 10f, 0.085f, 61, 0.5f);
			foreach (var d in pair)
			{
				d.Embroidery = true;
				d.RibbonBow = true;
				d.Bottom = 0.02f;
				d.Flare = 0.3f;
			}

			return pair;
		}

		/// <summary>
		/// Returns two drapes anchored at 0.25 and 3.75, with FromLeft true and false. All other
		/// settings are shared, except the seed: the right drape gets seed + 1. For example, seed
		/// 11 gives 11 and 12, which is why callers space their seeds by ten.
		/// </summary>
		private static Drape[] Pair(Col b, Col s, float gloss, float diffuse, float width,
			float tieV, float tieW, float folds, float depth, int seed, float opacity = 1)
			=> new[]
			{
				new Drape { Anchor = 0.25f, Width = width, FromLeft = true, Base = b, Sheen = s, Gloss = gloss, Diffuse = diffuse, TieV = tieV, TieWidth = tieW, Folds = folds, Depth = depth, Seed = seed, Opacity = opacity },
				new Drape { Anchor = 3.75f, Width = width, FromLeft = false, Base = b, Sheen = s, Gloss = gloss, Diffuse = diffuse, TieV = tieV, TieWidth = tieW, Folds = folds, Depth = depth, Seed = seed + 1, Opacity = opacity }
			};

		/// <summary>
		/// Keeps order: every drape of a comes first, then every drape of b.
		/// </summary>
		private static Drape[] Concat(Drape[] a, Drape[] b)
		{
			var c = new Drape[a.Length + b.Length];
			a.CopyTo(c, 0);
			b.CopyTo(c, a.Length);
			return c;
		}
	}
}
