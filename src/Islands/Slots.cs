/*
 * Provides flat storage for the island grid. Slots keeps all slots in one array indexed by y *
 * width + x. Each Slot holds a cell's coordinates, its remaining RotatedModule options and a
 * display id that shows either the option count or the chosen option. Reads outside the array
 * return null and writes outside it do nothing, but the index does not check x against the width.
 */
using System;
using System.Collections.Generic;
using SelviNia.Configs;
using UnityEngine;

namespace SelviNia.WFC.Test.Islands
{
    [Serializable]
    public class Slots
    {
        [SerializeField] private Slot[] slots;

        [SerializeField] private int width;

        public Slots(Vector2Int dimensions)
        {
            slots = new Slot[dimensions.x * dimensions.y];
            width = dimensions.x;
        }

        public Slot[] GetSlots()
        {
            return slots;
        }

        public Slot this[int x, int y]
        {
            get
            {
                // With width 5, (2,1) maps to 1 × 5 + 2 = 7. A cell with x at or beyond the width
                // resolves to a slot in a later row.
                int index = y * width + x;

                if (index >= 0 && index < slots.Length)
                {
                    return slots[index];
                }

                return null;
            }

            set
            {
                // Writes outside the array are ignored.
                int index = y * width + x;

                if (index >= 0 && index < slots.Length)
                {
                    slots[index] = value;
                }
            }
        }

        public void Add(Slot newSlot)
        {
            // The index comes from the slot's own coordinates, so slots can be added in any order.
            int index = newSlot.GetCoordinates().y * width + newSlot.GetCoordinates().x;

            if (index >= 0 && index < slots.Length)
            {
                slots[index] = newSlot;
            }
        }

        [Serializable]
        public class Slot
        {
            [SerializeField] private string id;
            [SerializeField] private int x;
            [SerializeField] private int y;
            [SerializeField] private List<Module.RotatedModule> possibleModules;

            public Slot(int x, int y, List<Module.RotatedModule> possibleModules)
            {
                this.x = x;
                this.y = y;
                // The given list is kept without copying, and SetPossibleModule and
                // RemovePossibleModule edit it in place.
                this.possibleModules = possibleModules;
                this.id = string.Format("({0},{1}) [{2}]", x, y, possibleModules.Count);
            }

            public string GetId()
            {
                return id;
            }

            public Vector2Int GetCoordinates()
            {
                return new Vector2Int(x, y);
            }

            public List<Module.RotatedModule> GetPossibleModules()
            {
                return possibleModules;
            }

            public void SetPossibleModules(List<Module.RotatedModule> newPossibleModules)
            {
                // Copies the list, so later changes to the caller's list do not reach the slot.
                possibleModules = new List<Module.RotatedModule>(newPossibleModules);
            }

            /// <summary>
            /// Narrows the slot to the option with this id. The last match wins, and an unknown id
            /// leaves the slot unchanged. After narrowing, the display id shows the chosen option
            /// instead of the count.
            /// </summary>
            public void SetPossibleModule(string id)
            {
                Module.RotatedModule rotatedModule = null;
                foreach (Module.RotatedModule module in possibleModules)
                {
                    if (id == module.id)
                    {
                        rotatedModule = module;
                    }
                }

                if (rotatedModule != null)
                {
                    Debug.LogFormat("## SetPossibleModule ({0}, {1}): {2}", x, y, id);
                    this.id = string.Format("({0},{1}) {2}", x, y, id);
                    possibleModules.Clear();
                    possibleModules.Add(rotatedModule);
                }
            }

            /// <summary>
            /// Removes only the last option with this id and refreshes the count in the display id.
            /// Nothing happens if no option matches.
            /// </summary>
            public void RemovePossibleModule(string id)
            {
                int index = -1;
                for (int i = 0; i < possibleModules.Count; i++)
                {
                    if (id == possibleModules[i].id)
                    {
                        index = i;
                    }
                }

                if (index > -1)
                {
                    possibleModules.RemoveAt(index);
                    this.id = string.Format("({0},{1}) [{2}]", x, y, possibleModules.Count);
                }
            }
        }
    }
}
