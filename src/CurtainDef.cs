/*
 * Plain data describing one curtain piece: its prefab, display text, fabric and size.
 */
namespace DalraLia
{
    sealed class CurtainDef
    {
        public string Prefab;
        public string Name;
        public string Description;
        public Fabric Fabric;
        public float Width;
        public float Height;
    }
}
