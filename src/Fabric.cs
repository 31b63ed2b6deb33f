using UnityEngine;

namespace DalraLia
{
    /// <summary>
    /// Plain data for one curtain fabric: display text, look, fold shape and tie style. Material
    /// and Icon are filled in by CurtainAssets.Build; FoldsPerMeter and Depth default to the
    /// cloth's own values, so a fabric that leaves them unset hangs like a plain CurtainCloth.
    /// </summary>
    sealed class Fabric
    {
        public string Id;
        public string Name;
        public string Description;
        public Color Color;
        public float Gloss;
        public bool Sheer;
        public bool Dyed;
        public int Lace;              // 0 = none, 1 = rosette, 2 = floral, 3 = web
        public bool Embroidered;
        public bool RibbonBow;
        public string Sash;           // "gold", "black" or "ribbon"
        public float FoldsPerMeter = 4.2f;
        public float Depth = 0.075f;
        public int Seed;
        public Fabric Under;          // a layer hung behind this one, or null
        public Material Material;
        public Sprite Icon;
    }
}
