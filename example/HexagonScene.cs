using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SelviNia.WFC.Test.Hexagons;
using TMPro;
using UnityEngine;

namespace SelviNia.WFC.Example
{
    /// <summary>
    /// The hexagon scene as Unity would load it: the two assets, the HexCell prefab and the Map
    /// object with its inspector fields.
    /// </summary>
    public static class HexagonScene
    {
        public static Map Build()
        {
            BiomeInfos biomeInfos = new BiomeInfos();
            // Show finds a hidden-label cell's biome by an exact colour match and takes the first,
            // so every colour here must stay distinct.
            Inspector.Set(biomeInfos, "biomeInfos", new List<BiomeInfo>
            {
                new BiomeInfo { biome = Biome.Grass, type = BiomeType.Fertile, color = new Color(0.45f, 0.75f, 0.25f) },
                new BiomeInfo { biome = Biome.Coast, type = BiomeType.Seaside, color = new Color(0.9f, 0.85f, 0.55f) },
                new BiomeInfo { biome = Biome.Stony, type = BiomeType.Arid, color = new Color(0.6f, 0.6f, 0.55f) },
                new BiomeInfo { biome = Biome.Mountain, type = BiomeType.Arid, color = new Color(0.45f, 0.35f, 0.3f) },
                new BiomeInfo { biome = Biome.Sea, type = BiomeType.Water, color = new Color(0.1f, 0.3f, 0.7f) },
                new BiomeInfo { biome = Biome.Forest, type = BiomeType.Fertile, color = new Color(0.1f, 0.45f, 0.15f) },
                new BiomeInfo { biome = Biome.Lake, type = BiomeType.Water, color = new Color(0.3f, 0.6f, 0.9f) },
            });

            ModuleInfos moduleInfos = new ModuleInfos();
            // Each pairing appears under both biomes, because the hexagon test checks neighbours
            // from both sides.
            moduleInfos.moduleInfos.AddRange(new[]
            {
                Rules(Biome.Sea, Neighbor(Biome.Sea), Neighbor(Biome.Coast, weight: 2)),
                Rules(Biome.Coast, Neighbor(Biome.Sea), Neighbor(Biome.Coast), Neighbor(Biome.Grass, weight: 3), Neighbor(Biome.Stony)),
                Rules(Biome.Grass, Neighbor(Biome.Coast), Neighbor(Biome.Grass, weight: 3), Neighbor(Biome.Forest, weight: 3), Neighbor(Biome.Stony), Neighbor(Biome.Mountain, weight: 2), Neighbor(Biome.Lake)),
                Rules(Biome.Forest, Neighbor(Biome.Grass), Neighbor(Biome.Forest, weight: 3), Neighbor(Biome.Mountain)),
                Rules(Biome.Stony, Neighbor(Biome.Coast), Neighbor(Biome.Grass), Neighbor(Biome.Stony), Neighbor(Biome.Mountain, weight: 2)),
                Rules(Biome.Mountain, Neighbor(Biome.Grass), Neighbor(Biome.Forest), Neighbor(Biome.Stony), Neighbor(Biome.Mountain, max: 2)),
                Rules(Biome.Lake, Neighbor(Biome.Grass, min: 2), Neighbor(Biome.Lake, max: 1)),
            });

            // The prefab: a blank placeholder hexagon mesh and a label, each on a child object.
            HexCell hexagonPrefab = new GameObject("Hexagon").AddComponent<HexCell>();
            GameObject meshObject = new GameObject("Mesh");
            meshObject.transform.parent = hexagonPrefab.transform;
            MeshFilter meshFilter = meshObject.AddComponent<MeshFilter>();
            float inner = Map.innerRadius;
            float outer = Map.outerRadius;
            // Show reads the first vertex's colour, so the mesh needs at least one vertex.
            meshFilter.sharedMesh = new Mesh
            {
                vertices = new[]
                {
                    new Vector3(0f, 0f, outer), new Vector3(inner, 0f, outer / 2), new Vector3(inner, 0f, -outer / 2),
                    new Vector3(0f, 0f, -outer), new Vector3(-inner, 0f, -outer / 2), new Vector3(-inner, 0f, outer / 2),
                }
            };
            GameObject label = new GameObject("Label");
            label.transform.parent = hexagonPrefab.transform;
            // These names must match HexCell's serialized fields. Text shares the Label object
            // with the RectTransform, so Show's activeSelf check covers the whole label.
            Inspector.Set(hexagonPrefab, "hexMeshFilter", meshFilter);
            Inspector.Set(hexagonPrefab, "uiRect", label.AddComponent<RectTransform>());
            Inspector.Set(hexagonPrefab, "text", label.AddComponent<TextMeshProUGUI>());

            Map map = new GameObject("Map").AddComponent<Map>();
            Inspector.Set(map, "moduleInfos", moduleInfos);
            Inspector.Set(map, "biomeInfos", biomeInfos);
            Inspector.Set(map, "hexagonPrefab", hexagonPrefab);
            // Both presets sit off the 5×5 border that makeOuterSlotsWater fills with Sea.
            Inspector.Set(map, "predefinedSlots", new List<Map.PredefinedSlot>
            {
                new Map.PredefinedSlot { coordinates = new Vector2Int(2, 2), biome = Biome.Grass },
                new Map.PredefinedSlot { coordinates = new Vector2Int(1, 1), biome = Biome.Coast },
            });
            return map;
        }

        /// <summary>
        /// Calls Start as Unity does and waits until the map logs DONE or quit is set, then calls
        /// OnApplicationQuit and gives a cancelled map up to five seconds to log DONE.
        /// </summary>
        public static void Run(Map map, WaitHandle quit)
        {
            ManualResetEvent done = new ManualResetEvent(false);
            Application.LogCallback onLog = (condition, stackTrace, type) =>
            {
                if (condition.EndsWith(" DONE"))
                {
                    done.Set();
                }
            };
            // Subscribed before Start so that a DONE logged during Start itself is not missed.
            Application.logMessageReceived += onLog;
            Inspector.Call(map, "Start");
            // There is no timeout: if the map never logs DONE and quit is never set, this waits
            // forever.
            WaitHandle.WaitAny(new[] { done, quit });
            // Called after a normal finish too, as Unity does on exit; Program's Ctrl+C handler
            // may already have called it.
            Inspector.Call(map, "OnApplicationQuit");
            // The wait's result is ignored, so after five seconds without DONE the run goes on
            // anyway.
            done.WaitOne(TimeSpan.FromSeconds(5));
            // Unsubscribed so that later runs in the same process don't set this run's event.
            Application.logMessageReceived -= onLog;
        }

        /// <summary>
        /// What each HexCell under the map shows: its label, with the candidates joined by '/',
        /// or else the biome whose colour its mesh has.
        /// </summary>
        public static Dictionary<Vector2Int, string> Show(Map map)
        {
            BiomeInfos biomeInfos = Inspector.Get<BiomeInfos>(map, "biomeInfos");
            Dictionary<Vector2Int, string> shown = new Dictionary<Vector2Int, string>();
            foreach (Transform child in map.transform)
            {
                HexCell cell = child.gameObject.GetComponent<HexCell>();
                TextMeshProUGUI text = Inspector.Get<TextMeshProUGUI>(cell, "text");
                Color color = Inspector.Get<MeshFilter>(cell, "hexMeshFilter").sharedMesh.colors[0];
                // A cell whose colour matches no biome makes First throw.
                shown[cell.coordinates] = text.gameObject.activeSelf
                    ? text.text.Replace("\n", "/")
                    : Enum.GetValues(typeof(Biome)).Cast<Biome>().First(biome => biomeInfos.GetBiomeInfo(biome).color.Equals(color)).ToString();
            }
            return shown;
        }

        public static ModuleInfo Rules(Biome biome, params PossibleNeighborBiome[] neighbors)
        {
            ModuleInfo moduleInfo = new ModuleInfo { biome = biome };
            moduleInfo.possibleNeighborBiomes.AddRange(neighbors);
            return moduleInfo;
        }

        /// <summary>
        /// A hexagon has six neighbours, so max 6 puts no upper bound on the count.
        /// </summary>
        public static PossibleNeighborBiome Neighbor(Biome biome, int min = 0, int max = 6, int weight = 1)
        {
            return new PossibleNeighborBiome { biome = biome, minNeighborCount = min, maxNeighborCount = max, possibilityWeight = weight };
        }
    }
}
