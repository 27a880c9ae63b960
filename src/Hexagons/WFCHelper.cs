/*
 * Builds the order in which a square map's slots are collapsed and answers hex-neighbour questions
 * for that collapse. InitializeHelper stores the side length, the offset-row flag and biome infos
 * in static fields that CalculateOrder, GetNeighbor and the BiomeType overload read. It therefore
 * has to run first, and its values are shared by every caller until it is called again. Slots are
 * addressed by a row-major index x + y * side, and CalculateOrder combines GetOuterSlots with the
 * spiral from GetSnakeOrder into an index list. The Slot extension methods all go through
 * GetNeighbor, and the module helpers read the possible modules of neighbouring slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelviNia.Configs;
using UnityEngine;

namespace SelviNia.WFC.Test.Hexagons
{
	public static class WFCHelper
	{
		/// <summary>
		/// Side length of the square grid; CalculateOrder and GetNeighbor read it, while the other
		/// index helpers take the size as a parameter.
		/// </summary>
		private static int mapDimensions;
		/// <summary>
		/// When true, GetNeighbor changes the N, NW, S and SE offsets by row parity; when false
		/// every row uses the same six offsets.
		/// </summary>
		private static bool offset;
		/// <summary>
		/// Only read by the BiomeType overload of GetCollapsedNeighborModules.
		/// </summary>
		private static BiomeInfos biomeInfos;

		/// <summary>
		/// Overwrites all three static fields, so calling it again mid-generation changes the
		/// results of every later lookup.
		/// </summary>
		public static void InitializeHelper(int mapDimensions, bool offset, BiomeInfos biomeInfos)
		{
			WFCHelper.offset = offset;
			WFCHelper.mapDimensions = mapDimensions;
			WFCHelper.biomeInfos = biomeInfos;
		}

		/// <summary>
		/// Returns slot indices in collapse order; when makeOuterSlotsWater is set, border indices
		/// are left out in every style.
		/// </summary>
		public static List<int> CalculateOrder(Map.CollapseStyle collapseStyle, bool makeOuterSlotsWater, bool usePredefinedSlots, List<Map.PredefinedSlot> predefinedSlots, Vector2Int? startCoordinates = null)
		{
			List<int> order = new();
			List<int> outerSlots = GetOuterSlots(mapDimensions);

			if (collapseStyle == Map.CollapseStyle.FromZero)
			{
				// Plain row-major sweep: 0, 1, 2 and so on up to side * side - 1.
				for (int i = 0; i < mapDimensions * mapDimensions; i++)
				{
					if (!makeOuterSlotsWater || !outerSlots.Contains(i))
						order.Add(i);
				}
			}
			else if (collapseStyle == Map.CollapseStyle.Ripple)
			{
				if (usePredefinedSlots)
				{
					// One spiral per predefined slot, each starting at that slot's coordinates.
					List<List<int>> snakeOrder = new();

					foreach (Map.PredefinedSlot predefinedSlot in predefinedSlots)
					{
						snakeOrder.Add(GetSnakeOrder(mapDimensions, predefinedSlot.coordinates, makeOuterSlotsWater, outerSlots));
					}

					// Iterate over each snakeOrder while trying to add its first element to the final order
					// If that element is already in order, it is skipped
					// Stop iteration if all snakeOrder lists are empty
					for (int i = 0; i < mapDimensions * mapDimensions; i++)
					{
						// Counts spirals already used up in this round; when it equals the number
						// of spirals the merge is done. For spirals A and B the result starts
						// A[0], B[0], A[1], B[1], so all regions grow outward together, and a cell
						// reached by both keeps its earlier position. The side * side round limit
						// is enough because no spiral holds more entries.
						int counter = 0;
						for (int j = 0; j < snakeOrder.Count; j++)
						{
							List<int> currentSnakeOrder = snakeOrder[j];
							if (currentSnakeOrder.Count > 0)
							{
								int value = currentSnakeOrder[0];
								// Removing the head makes each spiral a queue; the spirals are
								// local, so consuming them affects nothing else.
								currentSnakeOrder.RemoveAt(0);
								if (!order.Contains(value))
								{
									order.Add(value);
								}
							}
							else
							{
								counter++;
							}
						}
						if (counter == snakeOrder.Count)
						{
							break;
						}
					}
				}
				// The main spiral from startCoordinates, or the default centre, then appends every
				// cell not yet added; without predefined slots it is the whole order.
				List<int> snakeOrderMain = GetSnakeOrder(mapDimensions, startCoordinates, makeOuterSlotsWater, outerSlots);
				foreach (int value in snakeOrderMain)
				{
					if (!order.Contains(value))
					{
						order.Add(value);
					}
				}
			}
			else if (collapseStyle == Map.CollapseStyle.BothSides)
			{
				List<int> snakeOrder = GetSnakeOrder(mapDimensions, startCoordinates, makeOuterSlotsWater, outerSlots);
				// Takes entries alternately from both ends toward the middle: for spiral s0..s4
				// the order is s0, s4, s1, s3, s2, as the second add is skipped once the count
				// reaches the spiral's length.
				for (int i = 0; order.Count < snakeOrder.Count; i++)
				{
					order.Add(snakeOrder[i]);
					if (order.Count < snakeOrder.Count)
					{
						order.Add(snakeOrder[snakeOrder.Count - 1 - i]);
					}
				}
			}
			else
			{
				// Any other style takes the spiral as is, start cell first; OuterToInner reverses
				// it so the last spiral cells come first.
				order = GetSnakeOrder(mapDimensions, startCoordinates, makeOuterSlotsWater, outerSlots);
				if (collapseStyle == Map.CollapseStyle.OuterToInner)
					order.Reverse();
			}

			return order;
		}

		/// <summary>
		/// Lists border indices: both full rows, then the first and last cell of each inner row.
		/// For side 4 that gives 0, 15, 1, 14, 2, 13, 3, 12, 4, 7, 8, 11, twelve entries; callers
		/// only use it for Contains checks.
		/// </summary>
		public static List<int> GetOuterSlots(int dimensions)
		{
			List<int> outerSlots = new();

			//  Add upper and lower row
			for (int i = 0; i < dimensions; i++)
			{
				outerSlots.Add(i);
				outerSlots.Add(dimensions * dimensions - i - 1);
			}

			//  Add left and right column
			for (int i = 1; i < dimensions - 1; i++)
			{
				outerSlots.Add(dimensions * i);
				outerSlots.Add(dimensions * i + dimensions - 1);
			}


			return outerSlots;
		}

		/// <summary>
		/// Walks a square spiral outward from the start cell, adding each in-grid index that the
		/// border filter lets through.
		/// </summary>
		public static List<int> GetSnakeOrder(int dimensions, Vector2Int? startCoordinates, bool makeOuterSlotsWater, List<int> outerSlots)
		{
			List<int> snakeOrder = new();

			// Default start is the centre, or for an even side the cell just left of centre: side
			// 4 gives (1, 2) and side 5 gives (2, 2).
			int x = dimensions / 2 - (dimensions % 2 == 0 ? 1 : 0);
			int y = dimensions / 2;
			Vector2Int coords = new(x, y);

			if (startCoordinates != null)
				coords = (Vector2Int)startCoordinates;

			int centerIndex = CoordinatesToIndex(coords, dimensions);

			// The start cell goes through the same border filter as the spiral cells.
			if (!makeOuterSlotsWater || !outerSlots.Contains(centerIndex))
				snakeOrder.Add(centerIndex);

			// Spiral arm lengths run up to 2 * dimensions - 1, so a spiral that starts in a corner
			// still reaches every cell.
			for (int i = 1; i < 2 * dimensions; i++)
			{
				for (int j = 0; j < 2; j++)
				{
					// Each pass of i has two legs of length i: j = 0 moves along x (+1 on odd i,
					// -1 on even), j = 1 along y (-1 on odd i, +1 on even). For side 3 from (1, 1)
					// this yields 4, 5, 2, 1, 0, 3, 6, 7, 8.
					int a = j == 1 ? 0 : i % 2 == 0 ? -1 : 1;
					int b = j == 0 ? 0 : i % 2 == 0 ? 1 : -1;

					for (int k = 0; k < i; k++)
					{
						// Early exit once every cell is added; with border cells excluded the
						// count never reaches side * side, so the loops run to the end.
						if (snakeOrder.Count == dimensions * dimensions)
						{
							return snakeOrder;
						}

						coords = new(coords.x + a, coords.y + b);
						// The index is computed before the bounds check but only used once the
						// coordinates are inside the grid.
						int index = CoordinatesToIndex(coords, dimensions);
						// Each axis is range-checked, so an x off one edge does not wrap into the
						// neighbouring row.
						if (coords.x >= 0 && coords.x < dimensions && coords.y >= 0 && coords.y < dimensions)
						{
							if (!makeOuterSlotsWater || !outerSlots.Contains(index))
								snakeOrder.Add(index);
						}
					}
				}

			}
			return snakeOrder;
		}

		public static int CoordinatesToIndex(Vector2Int coordinates, int mapDimensions)
		{
			return CoordinatesToIndex(coordinates.x, coordinates.y, mapDimensions);
		}

		/// <summary>
		/// Row-major flattening with no range check: with side 4, (1, 2) maps to 1 + 2 * 4 = 9.
		/// </summary>
		public static int CoordinatesToIndex(int x, int y, int mapDimensions)
		{
			return x + y * mapDimensions;
		}

		public static Vector2Int IndexToCoordinates(int i, int mapDimensions)
		{
			// Inverse of CoordinatesToIndex: with side 4, index 9 gives (9 % 4, 9 / 4) = (1, 2).
			return new(i % mapDimensions, i / mapDimensions);
		}

		public static List<Slot> GetMutualNeighborSlots(this Slot slot, Slot other, Slot[] slots)
		{
			List<Slot> slotNeighbors = slot.GetNeighborSlots(slots);
			List<Slot> otherSlotNeighbors = other.GetNeighborSlots(slots);
			// Intersect drops duplicates and keeps the order of the first slot's neighbours.
			return slotNeighbors.Intersect(otherSlotNeighbors).ToList();
		}
		
		public static List<Slot> GetNeighborSlots(this Slot slot, Slot[] slots)
		{
			List<Slot> neighbors = new();
			
			// Directions are tried in enum order; those leaving the grid yield null and are
			// dropped, so edge slots get fewer neighbours.
			foreach (HexDirection direction in Enum.GetValues(typeof(HexDirection)))
			{
				Slot neighbor = slot.GetNeighbor(direction, slots);
				if (neighbor != null)
				{
					neighbors.Add(neighbor);
				}
			}
			
			return neighbors;
		}

		/// <summary>
		/// Filters GetNeighborSlots by isCollapsed; GetUncollapsedNeighborSlots below keeps the
		/// complement.
		/// </summary>
		public static List<Slot> GetCollapsedNeighborSlots(this Slot slot, Slot[] slots)
		{
			List<Slot> neighbors = new();
			List<Slot> neighborSlots = slot.GetNeighborSlots(slots);
			
			foreach (Slot neighborSlot in neighborSlots)
			{
				if (neighborSlot.isCollapsed)
				{
					neighbors.Add(neighborSlot);
				}
			}
			
			return neighbors;
		}

		public static List<Slot> GetUncollapsedNeighborSlots(this Slot slot, Slot[] slots)
		{
			List<Slot> neighbors = new();
			List<Slot> neighborSlots = slot.GetNeighborSlots(slots);
			
			foreach (Slot neighborSlot in neighborSlots)
			{
				if (!neighborSlot.isCollapsed)
				{
					neighbors.Add(neighborSlot);
				}
			}
			
			return neighbors;
		}
		
		public static Slot GetNeighbor(this Slot slot, HexDirection direction, Slot[] slots)
		{
			// With offset off the offsets are fixed: N (0, 1), NE (1, 0), SE (1, -1), S (0, -1),
			// SW (-1, 0), NW (-1, 1). With offset on, odd rows change N to (1, 1) and NW to (0,
			// 1), and even rows change SE to (0, -1) and S to (-1, -1); NE and SW never change. At
			// (2, 3), an odd row, N gives (3, 4).
			Vector2Int coordinateOffset = new(0, 0);
			
			switch (direction)
			{
				case HexDirection.N:
					if (offset)
					{
						if (slot.GetCoordinates().y % 2 == 1)
						{
							coordinateOffset = new Vector2Int(1, 1);
							// This break leaves the switch, skipping the default assignment below;
							// the other parity branches work the same way.
							break;
						}
					}

					coordinateOffset = new Vector2Int(0, 1);
					break;
				case HexDirection.NE:
					coordinateOffset = new Vector2Int(1, 0);
					break;
				case HexDirection.SE:
					if (offset)
					{
						if (slot.GetCoordinates().y % 2 == 0)
						{
							coordinateOffset = new Vector2Int(0, -1);
							break;
						}
					}

					coordinateOffset = new Vector2Int(1, -1);
					break;
				case HexDirection.S:
					if (offset)
					{
						if (slot.GetCoordinates().y % 2 == 0)
						{
							coordinateOffset = new Vector2Int(-1, -1);
							break;
						}
					}

					coordinateOffset = new Vector2Int(0, -1);
					break;
				case HexDirection.SW:
					coordinateOffset = new Vector2Int(-1, 0);
					break;
				case HexDirection.NW:
					if (offset)
					{
					
						if (slot.GetCoordinates().y % 2 == 1)
						{
							coordinateOffset = new Vector2Int(0, 1);
							break;
						}
					}

					coordinateOffset = new Vector2Int(-1, 1);
					break;
			}

			Vector2Int neighborCoordinates = slot.GetCoordinates() + coordinateOffset;
			// Per-axis bounds keep a step off the left or right edge from wrapping into another
			// row.
			if (neighborCoordinates.x < mapDimensions && neighborCoordinates.y < mapDimensions && 
			    neighborCoordinates.x >= 0 && neighborCoordinates.y >= 0)
			{
				int neighborIndex = CoordinatesToIndex(neighborCoordinates, mapDimensions);
				// The != check rejects a result equal to the slot itself, as with a direction the
				// switch does not handle, whose offset stays (0, 0).
				if (neighborIndex >= 0 && neighborIndex < slots.Length && slots[neighborIndex] != slot)
					return slots[neighborIndex];
			}
		
			return null;
		}

		/// <summary>
		/// A collapsed slot's module is read as the first entry of its possible modules. With a
		/// biome filter, empty lists and other biomes are skipped; without one, the first entry is
		/// taken directly.
		/// </summary>
		public static List<Module> GetCollapsedNeighborModules(this Slot slot, Slot[] slots, Biome? biome = null)
		{
			List<Module> modules = new();
			List<Slot> neighborSlots = slot.GetNeighborSlots(slots);
			
			foreach (Slot neighborSlot in neighborSlots)
			{
				if (neighborSlot.isCollapsed)
				{
					if (biome != null)
					{
						if (neighborSlot.GetPossibleModulesList().Count > 0 && neighborSlot.GetPossibleModulesList()[0].biome == biome)
							modules.Add(neighborSlot.GetPossibleModulesList()[0]);
					}
					else
					{
						modules.Add(neighborSlot.GetPossibleModulesList()[0]);
					} 
					
				}
			}
			
			return modules;
		}
		
		public static List<Module> GetCollapsedNeighborModules(this Slot slot, Slot[] slots, BiomeType type)
		{
			// Collects all collapsed neighbour modules, then keeps those whose biome biomeInfos
			// maps to the requested category, so InitializeHelper must have set biomeInfos.
			return slot.GetCollapsedNeighborModules(slots).Where(x => biomeInfos.GetBiomeType(x.biome) == type).ToList();
		}
		
		public static int GetUncollapsedNeighborModulesCount(this Slot slot, Slot[] slots, Biome? biome = null)
		{
			// Counts neighbour slots, not modules: every uncollapsed one, or only those for which
			// IsBiomePossible accepts the given biome.
			int amount = 0;
			List<Slot> neighborSlots = slot.GetNeighborSlots(slots);
			
			foreach (Slot neighborSlot in neighborSlots)
			{
				if (!neighborSlot.isCollapsed)
				{
					if (biome != null)
					{
						if (neighborSlot.IsBiomePossible((Biome)biome))
							amount++;
					}
					else
					{
						amount++;
					}
				}
			}
			
			return amount;
		}
		
		public static List<List<Module>> GetAllModulePermutations(List<Slot> collapsedNeighbors)
		{
			// Cartesian product of the possible-module lists of the first six slots, built depth
			// first: combinedModules is a stack where each level pushes a module, the deepest
			// level stores a copy, and each level pops on the way back. For lists [A, B] and [C]
			// the result is [A, C], [B, C]. The count is the product of the list sizes, so any
			// empty list yields nothing, and slots past the sixth are ignored.
			List<List<Module>> permutations = new();
			
			int collapsedNeighborsSize = collapsedNeighbors.Count;
			if (collapsedNeighborsSize > 0)
			{
				List<Module> combinedModules = new ();
				foreach (Module module1 in collapsedNeighbors[0].GetPossibleModulesList())
				{
					combinedModules.Add(module1);
					if (collapsedNeighborsSize > 1)
					{
						foreach (Module module2 in collapsedNeighbors[1].GetPossibleModulesList())
						{
							combinedModules.Add(module2);
							if (collapsedNeighborsSize > 2)
							{
								foreach (Module module3 in collapsedNeighbors[2].GetPossibleModulesList())
								{
									combinedModules.Add(module3);
									if (collapsedNeighborsSize > 3)
									{
										foreach (Module module4 in collapsedNeighbors[3].GetPossibleModulesList())
										{
											combinedModules.Add(module4);
											if (collapsedNeighborsSize > 4)
											{
												foreach (Module module5 in collapsedNeighbors[4].GetPossibleModulesList())
												{
													combinedModules.Add(module5);
													if (collapsedNeighborsSize > 5)
													{
														foreach (Module module6 in collapsedNeighbors[5].GetPossibleModulesList())
														{
															combinedModules.Add(module6);
															// A copy is stored because combinedModules keeps
															// changing as the loops continue.
															permutations.Add(new List<Module>(combinedModules));
															combinedModules.RemoveAt(combinedModules.Count - 1);
														}
													}
													else
													{
														permutations.Add(new List<Module>(combinedModules));
													}
													combinedModules.RemoveAt(combinedModules.Count - 1);
												}
											}
											else
											{
												permutations.Add(new List<Module>(combinedModules));
											}
											combinedModules.RemoveAt(combinedModules.Count - 1);
										}
									}
									else
									{
										permutations.Add(new List<Module>(combinedModules));
									}
									combinedModules.RemoveAt(combinedModules.Count - 1);
								}
							}
							else
							{
								permutations.Add(new List<Module>(combinedModules));
							}
							combinedModules.RemoveAt(combinedModules.Count - 1);
						}
					}
					else
					{
						permutations.Add(new List<Module>(combinedModules));
					}
					combinedModules.RemoveAt(combinedModules.Count - 1);
				}
			}
			
			return permutations;
		}
		
		public static bool IsEqualTo(this List<Module> modules, List<Module> otherModules)
		{
			// Compares the lists as multisets of biomes: counts must match, then both are sorted
			// by biome and compared pairwise, ignoring order and every other module field. [Sea,
			// Grass] equals [Grass, Sea]; [Grass, Grass] does not equal [Grass, Sea].
			if (modules.Count == otherModules.Count)
			{
				List<Module> sortedModules = modules.OrderBy(x => x.biome).ToList();
				List<Module> sortedOtherModules = otherModules.OrderBy(x => x.biome).ToList();
			
				for (int i = 0; i < modules.Count; i++)
				{
					if (sortedModules[i].biome != sortedOtherModules[i].biome)
					{
						return false;
					}
				}
			
				return true;
			}

			return false;
		}
	}
}
