using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelviNia.WFC.Example;
using SelviNia.WFC.Test.Hexagons;
using TMPro;
using UnityEngine;
using Xunit;

// The map generators keep their state in static fields, so one test runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelviNia.WFC.Tests
{
    public class HexagonMapTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MapShowsAnAllowedBiomeInEverySlot(bool makeOuterSlotsWater)
        {
            // No build or revert delay, so the map finishes as fast as it can.
            Map map = Scene(0f);
            Inspector.Set(map, "makeOuterSlotsWater", makeOuterSlotsWater);

            // Quit stays unset, so Run returns only after the map logs DONE.
            Assert.Contains(Run(map, false), line => line.EndsWith(" VALID"));
            Dictionary<Vector2Int, string> shown = HexagonScene.Show(map);
            // One HexCell per slot of the 5×5 map.
            Assert.Equal(25, map.transform.Cast<Transform>().Count());
            Assert.Equal(25, shown.Count);
            ModuleInfos moduleInfos = Inspector.Get<ModuleInfos>(map, "moduleInfos");
            // Reads the static slots of the run just made; this is why tests run one at a time.
            foreach (Slot slot in WFCFunctions.slots)
            {
                // Parsing fails on a label such as "Sea/Coast", so every slot must end collapsed.
                Biome biome = (Biome)Enum.Parse(typeof(Biome), shown[slot.GetCoordinates()]);
                foreach (Slot neighbor in slot.GetNeighborSlots(WFCFunctions.slots))
                {
                    Biome other = (Biome)Enum.Parse(typeof(Biome), shown[neighbor.GetCoordinates()]);
                    Assert.True(moduleInfos.GetModuleInfoByBiome(biome).CanBePossibleNeighborBiome(other)
                        && moduleInfos.GetModuleInfoByBiome(other).CanBePossibleNeighborBiome(biome), $"{biome} {slot.GetCoordinates()} next to {other}");
                }
            }
            foreach (Map.PredefinedSlot preset in Inspector.Get<List<Map.PredefinedSlot>>(map, "predefinedSlots"))
            {
                Assert.Equal(preset.biome.ToString(), shown[preset.coordinates]);
            }
            // With the flag off, at least one border slot must show something other than Sea.
            Assert.Equal(makeOuterSlotsWater, WFCHelper.GetOuterSlots(5).All(i => shown[WFCHelper.IndexToCoordinates(i, 5)] == "Sea"));
        }

        [Fact]
        public void QuittingEndsABuildingMapAsInvalid()
        {
            // The delay keeps the build running, and the quit event is already set, so
            // OnApplicationQuit comes right after Start.
            List<string> logs = Run(Scene(0.05f), true);

            Assert.Contains(logs, line => line.EndsWith(" INVALID"));
            Assert.Contains(logs, line => line.EndsWith(" DONE"));
        }

        /// <summary>
        /// Sea: Sea, Coast. Coast: Sea (at least 2), Coast, Grass. Grass: Coast, Grass, Forest (at
        /// most 1). Forest: Grass, Forest. Each setting is x,y=biomes: one biome collapses that
        /// slot, several narrow it. The candidates are filtered for the centre slot (1,1).
        /// </summary>
        [Theory]
        [InlineData(Map.NeighborCountStyle.DeterminedAndEmpty, "1,2=Sea", "Sea Coast")]
        [InlineData(Map.NeighborCountStyle.OnlyDetermined, "1,2=Forest 2,1=Forest", "Forest")]
        [InlineData(Map.NeighborCountStyle.OnlyDetermined, "1,2=Sea", "Sea")]
        [InlineData(Map.NeighborCountStyle.DeterminedAndEmpty, "1,2=Sea 2,1=Coast/Grass 2,0=Coast/Grass 1,0=Coast/Grass 0,1=Coast/Grass 0,2=Coast/Grass", "Sea")]
        [InlineData(Map.NeighborCountStyle.OnlyDetermined, "1,2=Coast 2,2=Sea", "Sea")]
        [InlineData(Map.NeighborCountStyle.OnlyDetermined, "1,2=Grass 2,2=Forest", "Grass")]
        [InlineData(Map.NeighborCountStyle.OnlyDetermined, "1,1=Forest 1,2=Grass", "Forest")]
        [InlineData(Map.NeighborCountStyle.DeterminedAndEmpty, "1,2=Grass 2,1=Forest/Sea", "Grass Forest")]
        public async Task FilterKeepsTheCandidatesThatPassEveryCheck(Map.NeighborCountStyle style, string settings, string expected)
        {
            // On the 3×3 grid, slot x,y is index x + 3*y, so index 4 is the centre (1,1).
            Slot[] slots = SmallMap(style);
            foreach (string setting in settings.Split(' '))
            {
                // "1,2=Sea/Coast" splits into x, y and the biomes.
                string[] parts = setting.Split(',', '=');
                List<Module> modules = parts[2].Split('/').Select(biome => new Module((Biome)Enum.Parse(typeof(Biome), biome))).ToList();
                slots[int.Parse(parts[0]) + 3 * int.Parse(parts[1])].SetPossibleModules(modules);
            }

            List<Module> passed = await WFCFunctions.FilterPossibleModules(slots[4], style, true);
            Assert.Equal(expected, string.Join(" ", passed.Select(module => module.biome)));
        }

        [Fact]
        public async Task ChoosingASlotCollapsesItAndLeavesTheGivenListAlone()
        {
            Slot[] slots = SmallMap(Map.NeighborCountStyle.DeterminedAndEmpty);
            List<Module> options = slots[4].GetPossibleModulesList();

            CollapseResult result = await WFCFunctions.ChoseSlotAsync(slots[4], Map.NeighborCountStyle.DeterminedAndEmpty, options);

            Assert.True(result.isValid);
            Assert.True(slots[4].isCollapsed);
            // SmallMap's rules have four biomes, and all of them are still in the list after the
            // collapse.
            Assert.Equal(4, options.Count);
        }

        [Fact]
        public async Task RevertRestoresThePreviousOptionsButKeepsPresets()
        {
            Slot[] slots = SmallMap(Map.NeighborCountStyle.OnlyDetermined);
            // Slot 4 is narrowed to two options and then collapsed; slot 0 is a preset collapsed
            // to Sea. Revert must restore slot 4's two options and leave slot 0 as it is.
            slots[4].SetPossibleModules(new List<Module> { new Module(Biome.Sea), new Module(Biome.Coast) });
            slots[4].SetModule(new Module(Biome.Sea));
            slots[0].SetPredefined();
            slots[0].SetModule(new Module(Biome.Sea));

            await WFCFunctions.RevertModifiedSlotsAsync(new List<Slot> { slots[0], slots[4] });

            Assert.Equal(new[] { Biome.Sea, Biome.Coast }, slots[4].GetPossibleModulesList().Select(module => module.biome).ToArray());
            Assert.False(slots[4].isCollapsed);
            Assert.Equal(Biome.Sea, Assert.Single(slots[0].GetPossibleModulesList()).biome);
            Assert.True(slots[0].isCollapsed);
        }

        /// <summary>
        /// No options gives a red mesh labelled ERROR. Several options give a hidden black mesh
        /// with one biome per label line. One option shows its colour with the label hidden.
        /// </summary>
        [Theory]
        [InlineData("Grass", "Grass", "", true, false)]
        [InlineData("Sea Coast", "black", "Sea\nCoast", false, true)]
        [InlineData("", "red", "ERROR", true, true)]
        public void HexCellShowsTheSlotsOptions(string biomes, string color, string label, bool meshShown, bool labelShown)
        {
            Map map = HexagonScene.Build();
            BiomeInfos biomeInfos = Inspector.Get<BiomeInfos>(map, "biomeInfos");
            // Works on the prefab itself; no copy is spawned.
            HexCell cell = Inspector.Get<HexCell>(map, "hexagonPrefab");
            List<Module> modules = biomes.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(biome => new Module((Biome)Enum.Parse(typeof(Biome), biome))).ToList();

            cell.SetInfos(biomeInfos, new Slot(0, 0, modules));

            MeshFilter meshFilter = Inspector.Get<MeshFilter>(cell, "hexMeshFilter");
            TextMeshProUGUI text = Inspector.Get<TextMeshProUGUI>(cell, "text");
            Color expected = color == "black" ? Color.black : color == "red" ? Color.red : biomeInfos.GetBiomeInfo(Biome.Grass).color;
            Assert.All(meshFilter.sharedMesh.colors, shownColor => Assert.Equal(expected, shownColor));
            Assert.Equal(label, text.text);
            Assert.Equal(meshShown, meshFilter.gameObject.activeSelf);
            Assert.Equal(labelShown, text.gameObject.activeSelf);
        }

        private static Map Scene(float delaySec)
        {
            Map map = HexagonScene.Build();
            // The map's own logging is off, yet the tests still expect its VALID, INVALID and DONE
            // lines.
            Inspector.Set(map, "log", false);
            Inspector.Set(map, "buildDelaySec", delaySec);
            Inspector.Set(map, "revertDelaySec", delaySec);
            return map;
        }

        private static List<string> Run(Map map, bool quit)
        {
            List<string> logs = new List<string>();
            Application.LogCallback onLog = (condition, stackTrace, type) =>
            {
                // The lock allows log callbacks to arrive from several threads at once.
                lock (logs)
                {
                    logs.Add(condition);
                }
            };
            Application.logMessageReceived += onLog;
            // An already signalled event makes Run stop waiting straight after Start.
            HexagonScene.Run(map, new ManualResetEvent(quit));
            Application.logMessageReceived -= onLog;
            return logs;
        }

        private static Slot[] SmallMap(Map.NeighborCountStyle style)
        {
            ModuleInfos moduleInfos = new ModuleInfos();
            moduleInfos.moduleInfos.AddRange(new[]
            {
                HexagonScene.Rules(Biome.Sea, HexagonScene.Neighbor(Biome.Sea), HexagonScene.Neighbor(Biome.Coast)),
                HexagonScene.Rules(Biome.Coast, HexagonScene.Neighbor(Biome.Sea, min: 2), HexagonScene.Neighbor(Biome.Coast), HexagonScene.Neighbor(Biome.Grass)),
                HexagonScene.Rules(Biome.Grass, HexagonScene.Neighbor(Biome.Coast), HexagonScene.Neighbor(Biome.Grass), HexagonScene.Neighbor(Biome.Forest, max: 1)),
                HexagonScene.Rules(Biome.Forest, HexagonScene.Neighbor(Biome.Grass), HexagonScene.Neighbor(Biome.Forest)),
            });
            // Resets the static WFC state for a 3×3 map, which every call in these tests reads.
            WFCHelper.InitializeHelper(3, false, null);
            WFCFunctions.Initialize(3, moduleInfos, null, style, false, 1, 0f, 0f, null, null, new CancellationTokenSource());
            WFCFunctions.InitializeDefaults(3);
            return WFCFunctions.slots;
        }
    }
}
