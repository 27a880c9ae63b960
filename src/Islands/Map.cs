/*
 * Runs a simpler square-grid wave-function-collapse test with rotatable tiles. Start expands every
 * module into one RotatedModule per allowed rotation, gives each grid slot its own list of all of
 * them, and calls BuildMap. BuildMap visits the slots in storage order. For each slot it
 * propagates constraints outward through Collapse, picks one remaining option by selectionWeight
 * when several are left, and instantiates the tile once exactly one remains. Options are compared
 * and removed by their string id.
 */
using System.Collections.Generic;
using SelviNia.Utilities;
using UnityEngine;

namespace SelviNia.WFC.Test.Islands
{
    public class Map : MonoBehaviour
    {
        [SerializeField] private List<Module> modules = new List<Module>();
        [SerializeField] private Vector2Int mapDimensions = new Vector2Int(5, 5);

        [Header("Debug")]
        [SerializeField] private List<Module.RotatedModule> rotatedModules = new List<Module.RotatedModule>();
        [SerializeField] private Slots slots;

        private void Start()
        {
            foreach (Module module in modules)
            {
                foreach (Module.Rotation rotation in module.possibleRotations)
                {
                    Module.RotatedModule rotatedModule = new Module.RotatedModule(rotation, module);
                    rotatedModules.Add(rotatedModule);
                }
            }

            slots = new Slots(mapDimensions);
            for (int x = 0; x < mapDimensions.x; x++)
            {
                for (int y = 0; y < mapDimensions.y; y++)
                {
                    // Each slot gets its own copy of the list, because Slot stores the list it is
                    // given and SetPossibleModule clears it in place. The RotatedModule objects
                    // inside are still shared.
                    Slots.Slot slot = new Slots.Slot(x, y, new List<Module.RotatedModule>(rotatedModules));
                    slots.Add(slot);
                }
            }

            BuildMap();
        }

        private Slots.Slot GetNeighborSlotInDirection(Slots.Slot slot, Module.Direction direction)
        {
            // Steps one cell in the direction through Slots' flat index y * width + x. Leaving the
            // top or bottom gives an index outside the array and a null slot. Leaving the left or
            // right side lands on the neighbouring row: in a map 5 wide, stepping east from (4,0)
            // gives index 5, which is slot (0,1).
            Vector2Int neighbor = slot.GetCoordinates() + Module.GetVectorFromDirection(direction);

            return slots[neighbor.x, neighbor.y];
        }

        private List<Slots.Slot> GetNeighborSlots(Slots.Slot slot)
        {
            List<Slots.Slot> neighborSlots = new List<Slots.Slot>();

            for (int i = 0; i < (int)Module.Direction.COUNT; i++)
            {
                Slots.Slot neighborSlot = GetNeighborSlotInDirection(slot, (Module.Direction)i);

                if (neighborSlot != null)
                {
                    neighborSlots.Add(neighborSlot);
                }
            }

            return neighborSlots;
        }

        private List<Module.RotatedModule> FilterPossibleModules(Slots.Slot slot)
        {
            List<Module.RotatedModule> possibleModules = slot.GetPossibleModules();
            List<string> modulesToRemove = new List<string>();

            foreach (Slots.Slot neighborSlot in GetNeighborSlots(slot))
            {
                // A row-wrapped neighbour has an offset that is not a unit step, such as (−4,1),
                // so it maps to INVALID and is skipped.
                Module.Direction currentDirection = Module.GetDirectionFromVector(neighborSlot.GetCoordinates() - slot.GetCoordinates());

                if (currentDirection == Module.Direction.INVALID)
                {
                    continue;
                }

                // A candidate survives this neighbour if at least one of the neighbour's options
                // fits on the facing side. A neighbour with no options leaves isValid true and
                // removes nothing.
                foreach (Module.RotatedModule rotatedModule in possibleModules)
                {
                    bool isValid = true;

                    foreach (Module.RotatedModule rotatedModuleNeighbor in neighborSlot.GetPossibleModules())
                    {
                        if (rotatedModule.CanBeAdjacentTo(currentDirection, rotatedModuleNeighbor))
                        {
                            isValid = true;
                            break;
                        }
                        else
                        {
                            isValid = false;
                        }
                    }

                    // Each id is collected once across all neighbours and removed after the loops,
                    // so the list being iterated is never changed during iteration.
                    if (isValid == false && modulesToRemove.Contains(rotatedModule.id) == false)
                    {
                        modulesToRemove.Add(rotatedModule.id);
                    }
                }
            }

            List<Module.RotatedModule> returnList = new List<Module.RotatedModule>();
            string debug = "";
            foreach (Module.RotatedModule rotatedModule in possibleModules)
            {
                if (modulesToRemove.Contains(rotatedModule.id) == false)
                {
                    returnList.Add(rotatedModule);
                    debug += " " + rotatedModule.id;
                }
            }

            // Logs on every call.
            Debug.LogFormat("## FilterPossibleModules for {0}: {1}", slot.GetCoordinates(), debug);
            return returnList;
        }

        /// <summary>
        /// Builds a pool in which each option appears selectionWeight times and draws one id from
        /// it. The list must not be empty.
        /// </summary>
        private string GetRandomModuleIdFromList(List<Module.RotatedModule> possibleModules)
        {
            List<Module.RotatedModule> weightedModules = new List<Module.RotatedModule>();

            foreach (Module.RotatedModule module in possibleModules)
            {
                for (int i = 0; i < module.module.selectionWeight; i++)
                {
                    weightedModules.Add(module);
                }
            }

            return weightedModules[Helper.RandomRange(0, weightedModules.Count)].id;
        }

        private void BuildMap()
        {
            // An option chosen here is not propagated right away. The next slot's Collapse filters
            // that slot against it.
            foreach (Slots.Slot slot in slots.GetSlots())
            {
                Collapse(slot.GetCoordinates());

                List<Module.RotatedModule> possibleModules = slot.GetPossibleModules();

                if (possibleModules.Count > 1)
                {
                    slot.SetPossibleModule(GetRandomModuleIdFromList(possibleModules));
                }

                possibleModules = slot.GetPossibleModules();

                if (possibleModules.Count == 1)
                {
                    CreateModule(slot);
                }
            }
        }

        /// <summary>
        /// Refilters one slot and reports whether its option count shrank. Filtering only removes
        /// options, so equal counts mean no change and end the recursion. When the slot shrank,
        /// each neighbour is refiltered, and if a neighbour also shrank, this slot is refiltered
        /// again against it. A slot off the grid is null and returns false. A slot can end with no
        /// options, and then no tile is created for it.
        /// </summary>
        private bool Collapse(Vector2Int coordinates)
        {
            Slots.Slot slot = slots[coordinates.x, coordinates.y];

            if (slot != null)
            {
                List<Module.RotatedModule> previousPossibleModules = slot.GetPossibleModules();
                List<Module.RotatedModule> possibleModules = FilterPossibleModules(slot);

                if (possibleModules.Count == previousPossibleModules.Count)
                {
                    return false;
                }

                slot.SetPossibleModules(possibleModules);

                foreach (Slots.Slot neighborSlot in GetNeighborSlots(slot))
                {
                    if (Collapse(neighborSlot.GetCoordinates()))
                    {
                        Collapse(coordinates);
                    }
                }

                return true;
            }

            return false;
        }

        private void CreateModule(Slots.Slot slot)
        {
            List<Module.RotatedModule> possibleModules = slot.GetPossibleModules();

            if (possibleModules.Count == 1)
            {
                Vector2Int position = slot.GetCoordinates();
                Module.RotatedModule rotatedModule = possibleModules[0];
                // Grid cell (x, y) is placed at world position (x, 1, y) and turned about the
                // vertical axis by the rotation's degrees.
                Instantiate(
                    rotatedModule.module,
                    new Vector3(position.x, 1, position.y),
                    Quaternion.Euler(0, Module.GetDegreeFromRotation(rotatedModule.rotation), 0),
                    transform);
            }
        }
    }
}
