/*
 * Tests the ordering and neighbor helpers of WFCHelper on a 5x5 grid. InitializeHelper sets the
 * grid size and layout, so each test calls it before using the other helpers. CalculateOrder is
 * checked for each collapse style, with two preset slots. GetOuterSlots is checked on a border,
 * GetSnakeOrder on a spiral, and hex neighbor lookup in each direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelviNia.Configs;
using SelviNia.WFC.Test.Hexagons;
using UnityEngine;
using Xunit;

namespace SelviNia.WFC.Tests
{
    public class OrderTests
    {
        [Theory]
        [InlineData(Map.CollapseStyle.FromZero, true, new[] { 6, 7, 8, 11, 12, 13, 16, 17, 18 })]
        [InlineData(Map.CollapseStyle.FromZero, false, new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24 })]
        [InlineData(Map.CollapseStyle.InnerToOuter, true, new[] { 12, 13, 8, 7, 6, 11, 16, 17, 18 })]
        [InlineData(Map.CollapseStyle.OuterToInner, true, new[] { 18, 17, 16, 11, 6, 7, 8, 13, 12 })]
        [InlineData(Map.CollapseStyle.BothSides, true, new[] { 12, 18, 13, 17, 8, 16, 7, 11, 6 })]
        [InlineData(Map.CollapseStyle.Ripple, true, new[] { 6, 18, 7, 13, 11, 12, 17, 8, 16 })]
        public void CalculateOrderFollowsTheCollapseStyle(Map.CollapseStyle style, bool makeOuterSlotsWater, int[] expected)
        {
            // With outer slots made water, the expected lists hold only the inner 3x3 indices
            // (6–8, 11–13, 16–18); without it, FromZero yields all 25 in index order.
            WFCHelper.InitializeHelper(5, false, null);
            List<Map.PredefinedSlot> presets = new List<Map.PredefinedSlot>
            {
                new Map.PredefinedSlot { coordinates = new Vector2Int(1, 1) },
                new Map.PredefinedSlot { coordinates = new Vector2Int(3, 3) },
            };

            Assert.Equal(expected, WFCHelper.CalculateOrder(style, makeOuterSlotsWater, true, presets));
        }

        [Fact]
        public void OuterSlotsAreTheBorder()
        {
            // The eight border cells of a 3x3 grid, taken alternately from the two ends of the
            // border; the center, 4, is absent.
            Assert.Equal(new[] { 0, 8, 1, 7, 2, 6, 3, 5 }, WFCHelper.GetOuterSlots(3));
        }

        [Fact]
        public void SpiralFromACornerListsEveryCellOnce()
        {
            List<int> order = WFCHelper.GetSnakeOrder(4, new Vector2Int(0, 0), false, WFCHelper.GetOuterSlots(4));

            // Only checks that the spiral is a permutation of 0–15, not the path it takes.
            Assert.Equal(Enumerable.Range(0, 16), order.OrderBy(index => index));
        }

        [Theory]
        [InlineData(false, 2, 1, "(2, 2) (3, 1) (3, 0) (2, 0) (1, 1) (1, 2)")]
        [InlineData(false, 0, 0, "(0, 1) (1, 0) - - - -")]
        [InlineData(true, 2, 2, "(2, 3) (3, 2) (2, 1) (1, 1) (1, 2) (1, 3)")]
        [InlineData(true, 4, 1, "- - - (4, 0) (3, 1) (4, 2)")]
        public void GetNeighborFollowsTheLayout(bool offset, int x, int y, string expected)
        {
            WFCHelper.InitializeHelper(5, offset, null);
            // Slots are laid out so that index x + y * 5 holds cell (x, y).
            Slot[] slots = Enumerable.Range(0, 25).Select(i => new Slot(i % 5, i / 5, new List<Module>())).ToArray();

            IEnumerable<string> neighbors = Enum.GetValues(typeof(HexDirection)).Cast<HexDirection>()
                .Select(direction => slots[x + y * 5].GetNeighbor(direction, slots)?.GetCoordinates().ToString() ?? "-");
            Assert.Equal(expected, string.Join(" ", neighbors));
        }
    }
}
