/*
 * Two plain data holders: Drape gathers a curtain's placement, colours, trim, fold and tie-back
 * parameters with defaults, and Room holds two lighting flags, night on by default.
 */
using UnityEngine;

namespace DalraLia.Procedural
{
    public sealed class Drape
    {
        public float Anchor, Width;
        public bool FromLeft = true;
        public float Top = 2.73f;
        public float Bottom = 0.08f;
        public float Gloss = 60f, Diffuse = 1f;
        public RenrerenCosmos.Procedural.Col Base, Sheen;
        public bool Embroidery, RibbonBow;
        public int Lace;
        /// <summary>
        /// The ribbon colour defaults to an opaque colour read from a hex code.
        /// </summary>
        public RenrerenCosmos.Procedural.Col Ribbon = RenrerenCosmos.Procedural.Col.Hex("D6C3A2", 1f);
        public float Opacity = 1f;
        public float Folds = 7f, Depth = 0.11f;
        public float TieV = -1f;
        public float TieWidth = 1f;
        public float Flare = 0.12f;
        public int Seed = 1;
    }

    public sealed class Room
    {
        public bool Bright;
        public bool Night = true;
    }
}
