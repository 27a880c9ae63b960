/*
 * Tests the island tile map and its helper types. One test builds a scene, trims the map's module
 * list to the named ids and runs Start. It then checks that every slot ended with exactly one
 * option, placed as a child at its coordinates, and that it fits its east and north neighbors. The
 * other tests check transition lookup under rotation, edge matching, row-major slot storage, and
 * narrowing a slot's options by id. They build their tiles through the shared Tile helper, which
 * gives each tile one transition.
 */
using System.Collections.Generic;
using System.Linq;
using SelviNia.WFC.Example;
using SelviNia.WFC.Test.Islands;
using UnityEngine;
using Xunit;

namespace SelviNia.WFC.Tests
{
    public class IslandMapTests
    {
        [Theory]
        [InlineData("Land Sea Coast Cape Bay Strait")]
        [InlineData("Land Sea")]
        public void MapPlacesAFittingTileOnEverySlot(string tiles)
        {
            Map map = IslandScene.Build();
            // Drops every module whose id is not in the space-separated list before Start runs, so
            // the solver only sees those tiles; with just "Land Sea" the map must still fill every
            // slot.
            Inspector.Get<List<Module>>(map, "modules").RemoveAll(module => !tiles.Split(' ').Contains(module.id));
            Inspector.Call(map, "Start");

            // Twenty-five children is one placed copy per slot of the 5x5 grid that the bounds
            // below (x and y below 4) imply.
            Assert.Equal(25, map.transform.Cast<Transform>().Count());
            Slots slots = Inspector.Get<Slots>(map, "slots");
            foreach (Slots.Slot slot in slots.GetSlots())
            {
                Module.RotatedModule chosen = Assert.Single(slot.GetPossibleModules());
                Vector2Int at = slot.GetCoordinates();
                // Slot x maps to world x and slot y to world z, at height 1; the copy's y angle
                // must match the degree of the chosen rotation.
                Assert.Contains(map.transform.Cast<Transform>(), copy => copy.position.x == at.x && copy.position.y == 1 && copy.position.z == at.y
                    && copy.rotation.eulerAngles.y == Module.GetDegreeFromRotation(chosen.rotation)
                    && copy.gameObject.GetComponent<Module>().id == chosen.module.id);
                // Only east and north are checked, because the west and south pairs are covered
                // when the neighbor's own slot is visited, so each adjacent pair is tested once.
                if (at.x < 4)
                {
                    Assert.True(chosen.CanBeAdjacentTo(Module.Direction.East, slots[at.x + 1, at.y].GetPossibleModules()[0]), $"{at} east");
                }
                if (at.y < 4)
                {
                    Assert.True(chosen.CanBeAdjacentTo(Module.Direction.North, slots[at.x, at.y + 1].GetPossibleModules()[0]), $"{at} north");
                }
            }
        }

        [Theory]
        [InlineData(Module.Rotation.Deg0, Module.Direction.North, Module.Direction.South)]
        [InlineData(Module.Rotation.Deg90, Module.Direction.East, Module.Direction.North)]
        [InlineData(Module.Rotation.Deg180, Module.Direction.South, Module.Direction.East)]
        [InlineData(Module.Rotation.Deg270, Module.Direction.West, Module.Direction.North)]
        public void TransitionTurnsWithTheRotation(Module.Rotation rotation, Module.Direction turnedNorth, Module.Direction missing)
        {
            // Tile A has a single transition, on its North side; under each rotation that side
            // must be found by asking for the turned direction. For example, at Deg90 asking for
            // East returns the transition stored as North.
            Module module = Tile("A", Module.Direction.North, Module.EdgeType.Sea, Module.EdgeType.Land);

            Assert.Equal(Module.Direction.North, module.GetTransitionByDirection(turnedNorth, rotation).Value.direction);
            // A direction the turned North side does not face yields null rather than a
            // transition.
            Assert.Null(module.GetTransitionByDirection(missing, rotation));
        }

        [Fact]
        public void SidesFitWhenTheirEdgesMeetInSwappedOrder()
        {
            // A neighbor fits only when its facing side lists the same edges in reverse: A's North
            // Sea,Land meets B's South Land,Sea.
            Module.RotatedModule north = new Module.RotatedModule(Module.Rotation.Deg0, Tile("A", Module.Direction.North, Module.EdgeType.Sea, Module.EdgeType.Land));
            Module.RotatedModule matching = new Module.RotatedModule(Module.Rotation.Deg0, Tile("B", Module.Direction.South, Module.EdgeType.Land, Module.EdgeType.Sea));
            Module.RotatedModule unswapped = new Module.RotatedModule(Module.Rotation.Deg0, Tile("C", Module.Direction.South, Module.EdgeType.Sea, Module.EdgeType.Land));

            Assert.True(north.CanBeAdjacentTo(Module.Direction.North, matching));
            // C's South lists Sea,Land in the same order as A's North, so it is rejected.
            Assert.False(north.CanBeAdjacentTo(Module.Direction.North, unswapped));
            // A against itself has no South transition to meet its North one, and that pairing is
            // rejected.
            Assert.False(north.CanBeAdjacentTo(Module.Direction.North, north));
        }

        [Fact]
        public void SlotsAreStoredRowByRow()
        {
            // Width 3 and height 2, so index = x + y * 3; slot (1,1) lands at 4.
            Slots slots = new Slots(new Vector2Int(3, 2));
            Slots.Slot slot = new Slots.Slot(1, 1, new List<Module.RotatedModule>());
            slots.Add(slot);
            // y = 2 is outside the height of 2, and the asserts show this add leaves no slot
            // behind.
            slots.Add(new Slots.Slot(0, 2, new List<Module.RotatedModule>()));

            Assert.Same(slot, slots.GetSlots()[4]);
            Assert.Same(slot, slots[1, 1]);
            Assert.Null(slots[0, 2]);
            Assert.Null(slots[-1, 0]);
            Assert.Equal(1, slots.GetSlots().Count(x => x != null));
        }

        [Fact]
        public void SlotNarrowsAndRemovesOptionsById()
        {
            Module module = Tile("A", Module.Direction.North, Module.EdgeType.Sea, Module.EdgeType.Sea);
            Slots.Slot slot = new Slots.Slot(0, 0, new[] { Module.Rotation.Deg0, Module.Rotation.Deg90, Module.Rotation.Deg180 }
                .Select(rotation => new Module.RotatedModule(rotation, module)).ToList());

            // No option has the id "B_Deg0", so the list keeps all three options.
            slot.SetPossibleModule("B_Deg0");
            Assert.Equal(3, slot.GetPossibleModules().Count);
            slot.RemovePossibleModule("A_Deg180");
            // Option ids join the module id and the rotation name with an underscore, and removal
            // keeps the order of the rest.
            Assert.Equal(new[] { "A_Deg0", "A_Deg90" }, slot.GetPossibleModules().Select(option => option.id));
            slot.SetPossibleModule("A_Deg90");
            Assert.Equal("A_Deg90", Assert.Single(slot.GetPossibleModules()).id);
        }

        private static Module Tile(string id, Module.Direction side, Module.EdgeType edgeType1, Module.EdgeType edgeType2)
        {
            // Each tile gets its own GameObject named by its id, with one transition on the given
            // side.
            Module module = new GameObject(id).AddComponent<Module>();
            module.id = id;
            module.transitions = new List<Module.Transition> { new Module.Transition { direction = side, edgeType1 = edgeType1, edgeType2 = edgeType2 } };
            return module;
        }
    }
}
