/*
 * Names the map vocabulary: seven biomes, four broader biome categories that BiomeInfos maps
 * biomes onto, and seven features, with None meaning no feature.
 */
namespace SelviNia.WFC.Test.Hexagons
{
    public enum Biome
    {
        Grass,
        Coast,
        Stony,
        Mountain,
        Sea,
        Forest,
        Lake
    }
    
    public enum BiomeType
    {
        Fertile,
        Arid,
        Seaside,
        Water
    }
    
    public enum Feature
    {
        None,
        Forest,
        Deer,
        Stone,
        Iron,
        Mountain,
        River
    }
}
