using System.Collections.Generic;
using System.Linq;
using SelviNia.WFC.Test.Islands;
using UnityEngine;

namespace SelviNia.WFC.Example
{
    /// <summary>
    /// The island scene: a land and sea tile set with a tile for each of the sixteen ways to mark
    /// a tile's corners, and the Map object that uses it.
    /// </summary>
    public static class IslandScene
    {
        public static Map Build()
        {
            Map map = new GameObject("Map").AddComponent<Map>();
            Inspector.Set(map, "modules", new List<Module>
            {
                Tile("Land", "LLLL", 1, Module.Rotation.Deg0),
                Tile("Sea", "SSSS", 3, Module.Rotation.Deg0),
                Tile("Coast", "LLSS", 1, Module.Rotation.Deg0, Module.Rotation.Deg90, Module.Rotation.Deg180, Module.Rotation.Deg270),
                Tile("Cape", "SLSS", 1, Module.Rotation.Deg0, Module.Rotation.Deg90, Module.Rotation.Deg180, Module.Rotation.Deg270),
                Tile("Bay", "LSLL", 1, Module.Rotation.Deg0, Module.Rotation.Deg90, Module.Rotation.Deg180, Module.Rotation.Deg270),
                Tile("Strait", "SLSL", 1, Module.Rotation.Deg0, Module.Rotation.Deg90),
            });
            return map;
        }

        /// <summary>
        /// Each placed Module copy under the map, by slot, as its id and its turn in degrees.
        /// </summary>
        public static Dictionary<Vector2Int, string> Show(Map map)
        {
            Dictionary<Vector2Int, string> shown = new Dictionary<Vector2Int, string>();
            foreach (Transform child in map.transform)
            {
                Vector2Int slot = new Vector2Int((int)child.position.x, (int)child.position.z);
                shown[slot] = $"{child.gameObject.GetComponent<Module>().id}@{(int)child.rotation.eulerAngles.y}";
            }
            return shown;
        }

        /// <summary>
        /// corners gives the edge type, L or S, at the north-west, north-east, south-east and
        /// south-west corner. A side's transition holds its two corners in clockwise order.
        /// </summary>
        private static Module Tile(string id, string corners, int selectionWeight, params Module.Rotation[] rotations)
        {
            Module module = new GameObject(id).AddComponent<Module>();
            module.id = id;
            module.selectionWeight = selectionWeight;
            module.possibleRotations = rotations.ToList();
            module.transitions = Enumerable.Range(0, 4).Select(side => new Module.Transition
            {
                direction = (Module.Direction)side,
                edgeType1 = corners[side] == 'L' ? Module.EdgeType.Land : Module.EdgeType.Sea,
                edgeType2 = corners[(side + 1) % 4] == 'L' ? Module.EdgeType.Land : Module.EdgeType.Sea,
            }).ToList();
            return module;
        }
    }
}
