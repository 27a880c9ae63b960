using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using HexagonMap = SelviNia.WFC.Test.Hexagons.Map;
using IslandMap = SelviNia.WFC.Test.Islands.Map;

namespace SelviNia.WFC.Example
{
    /// <summary>
    /// Plays Unity's part for one map: builds its scene, sets the Map's inspector fields from
    /// field=value arguments, calls Start and prints the map as the scene shows it, top row first.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string command = args.FirstOrDefault();
            MonoBehaviour map = command == "hexagons" ? HexagonScene.Build() : command == "islands" ? IslandScene.Build() : (MonoBehaviour)null;
            if (map == null)
            {
                Console.Error.WriteLine("usage: example hexagons|islands [field=value ...]");
                return 1;
            }

            foreach (string setting in args.Skip(1))
            {
                // Splits at the first '=' only, so a value may itself contain '='.
                string[] pair = setting.Split(new[] { '=' }, 2);
                // An argument without '=' gets the same message, naming the whole argument.
                if (pair.Length < 2 || !Inspector.TrySet(map, pair[0], pair[1]))
                {
                    Console.Error.WriteLine($"{map.GetType().FullName} has no serialized field '{pair[0]}'");
                    return 1;
                }
            }

            if (map is HexagonMap hexagonMap)
            {
                ManualResetEvent quit = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    // Keeps the process alive so the map is told to quit and the grid still
                    // prints.
                    e.Cancel = true;
                    Inspector.Call(map, "OnApplicationQuit");
                    quit.Set();
                };
                HexagonScene.Run(hexagonMap, quit);
                // The hexagon map is square with one side length; the island map has a separate
                // width and height.
                int dimensions = Inspector.Get<int>(map, "mapDimensions");
                Print(HexagonScene.Show(hexagonMap), new Vector2Int(dimensions, dimensions));
            }
            else
            {
                Inspector.Call(map, "Start");
                Print(IslandScene.Show((IslandMap)map), Inspector.Get<Vector2Int>(map, "mapDimensions"));
            }
            return 0;
        }

        private static void Print(Dictionary<Vector2Int, string> shown, Vector2Int size)
        {
            // Column width is the longest text, or 1 when nothing is shown; missing cells print as
            // '-'.
            int width = shown.Values.Select(cell => cell.Length).DefaultIfEmpty(1).Max();
            for (int y = size.y - 1; y >= 0; y--)
            {
                IEnumerable<string> row = Enumerable.Range(0, size.x)
                    .Select(x => (shown.TryGetValue(new Vector2Int(x, y), out string cell) ? cell : "-").PadRight(width));
                Console.WriteLine(string.Join(" ", row).TrimEnd());
            }
        }
    }
}
