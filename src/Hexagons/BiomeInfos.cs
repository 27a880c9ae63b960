/*
 * Holds a designer-edited table that maps each biome to its biome type, display colour and
 * weighted feature options, with lookups by biome and by type. GetBiomeInfo, GetBiomeType and
 * HasType use the first entry for a biome, while GetBiomes lists every matching entry, duplicates
 * included. The single-biome queries assume an entry exists: FirstOrDefault returns null
 * otherwise, and reading its type then throws a NullReferenceException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SelviNia.WFC.Test.Hexagons
{
    [CreateAssetMenu(fileName = "BiomeInfos", menuName = "HexaWorld/WFC/BiomeInfos", order = 2)]
    public class BiomeInfos : ScriptableObject
    {
        [SerializeField] private List<BiomeInfo> biomeInfos = new List<BiomeInfo>();

        public BiomeInfo GetBiomeInfo(Biome biome)
        {
            return biomeInfos.FirstOrDefault(x => x.biome == biome);
        }

        public BiomeType GetBiomeType(Biome biome)
        {
            return GetBiomeInfo(biome).type;
        }

        public List<Biome> GetBiomes(BiomeType type)
        {
            return biomeInfos.Where(x => x.type == type).Select(x => x.biome).ToList();
        }

        public bool HasType(Biome biome, BiomeType type)
        {
            return GetBiomeInfo(biome).type == type;
        }
    }

    [Serializable]
    public class BiomeInfo
    {
        public Biome biome;
        public BiomeType type;
        public Color color = Color.red;
        public List<PossibleFeature> possibleFeatures = new List<PossibleFeature>();
    }

    [Serializable]
    public class PossibleFeature
    {
        public Feature feature;
        [Range(1, 10)] public int possibilityWeight = 1;
    }
}
