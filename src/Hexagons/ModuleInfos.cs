/*
 * Designer-edited adjacency rules for the hex solver. Each ModuleInfo says which biomes may border
 * a biome, with per-neighbour minimum and maximum counts and a selection weight. WFCFunctions
 * reads them through GetModuleInfoByBiome and CanBePossibleNeighborBiome. Lookups take the first
 * matching entry and return null when there is none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SelviNia.WFC.Test.Hexagons
{
    [CreateAssetMenu(fileName = "ModuleInfos", menuName = "SelviNia/WFC/ModuleInfos", order = 1)]
    public class ModuleInfos : ScriptableObject
    {
        public List<ModuleInfo> moduleInfos = new List<ModuleInfo>();
        public List<FeatureInfo> featureInfos = new List<FeatureInfo>();

        public ModuleInfo GetModuleInfoByBiome(Biome biome)
        {
           return moduleInfos.FirstOrDefault(x => x.biome == biome);
        }

        public FeatureInfo GetFeatureInfoByfeature(Feature feature)
        {
            return featureInfos.FirstOrDefault(x => x.feature == feature);
        }
    }

    [Serializable]
    public class ModuleInfo
    {
        public Biome biome;
        /// <summary>
        /// A biome is an allowed neighbour only if it is listed here. CanBeAdjacant also requires
        /// the reverse listing, so A next to B needs A to list B and B to list A.
        /// </summary>
        public List<PossibleNeighborBiome> possibleNeighborBiomes = new List<PossibleNeighborBiome>();
        public List<NeighborBiomeTypeConstraint> additionalNeighborTypeConstraints = new List<NeighborBiomeTypeConstraint>();

        public PossibleNeighborBiome GetPossibleNeighborBiomeByBiome(Biome biome)
        {
            return possibleNeighborBiomes.FirstOrDefault(x => x.biome == biome);
        }

        public NeighborBiomeTypeConstraint GetPossibleNeighborBiomeTypeByBiome(BiomeType type)
        {
            return additionalNeighborTypeConstraints.FirstOrDefault(x => x.type == type);
        }

        public bool CanBePossibleNeighborBiome(Biome biome)
        {
            return GetPossibleNeighborBiomeByBiome(biome) != null;
        }
    }

    [Serializable]
    public class NeighborBiomeTypeConstraint
    {
        public BiomeType type;
        [Range(0, 6)] public int minNeighborCount;
        [Range(0, 6)] public int maxNeighborCount = 6;
    }

    [Serializable]
    public class FeatureInfo
    {
        public Feature feature;
        public List<PossibleNeighborFeature> possibleNeighborFeature = new List<PossibleNeighborFeature>();
    }

    [Serializable]
    public class PossibleNeighborBiome
    {
        public Biome biome;
        /// <summary>
        /// A value of 0 sets no minimum, because the minimum checks skip entries with
        /// minNeighborCount 0.
        /// </summary>
        [Range(0, 6)] public int minNeighborCount;
        /// <summary>
        /// A cap of 6 equals maxNeighborsCount and is never checked, so only values from 1 to 5
        /// limit anything. A cap of 2, for example, rejects a third collapsed neighbour of this
        /// biome.
        /// </summary>
        [Range(1, 6)] public int maxNeighborCount = 6;
        /// <summary>
        /// Used when drawing a module: each neighbour module whose info lists this biome adds this
        /// many copies of the biome to the draw pool.
        /// </summary>
        [Range(1, 10)] public int possibilityWeight = 1;
    }

    [Serializable]
    public class PossibleNeighborFeature
    {
        public Feature feature;
        [Range(1, 6)] public int maxNeighborCount = 6;
        [Range(1, 10)] public int possibilityWeight = 1;
    }
}
