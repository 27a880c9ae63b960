/*
 * Holds the per-slot state for the hex solver. Each Slot keeps a stack of candidate sets, newest
 * first. The constructor pushes the full set, each narrowing pushes a new set, and a revert pops
 * one level, so backtracking restores the previous set exactly. isCollapsed is recomputed on every
 * push and pop as "the top set has exactly one module". CollapseResult carries a success flag plus
 * the slots whose stacks were pushed, which callers pop in reverse to undo. Module equality
 * compares only the biome.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelviNia.WFC.Test.Hexagons
{
    /// <summary>
    /// default(CollapseResult) has a null modifiedSlots, while both constructors supply a list.
    /// </summary>
    public struct CollapseResult
    {
        public bool isValid;
        public List<Slot> modifiedSlots;

        public CollapseResult(bool isValid)
        {
            this.isValid = isValid;
            this.modifiedSlots = new List<Slot>();
        }

        public CollapseResult(bool isValid, List<Slot> modifiedSlots)
        {
            this.isValid = isValid;
            this.modifiedSlots = modifiedSlots;
        }
    }

    [System.Serializable]
    public class Module
    {
        [SerializeField] private string name;
        [SerializeField] public Biome biome;

        public Module(Biome biome)
        {
            this.biome = biome;
            this.name = biome.ToString();
        }

        /// <summary>
        /// Two Module objects with the same biome are equal, so List.Remove and Contains match
        /// modules by biome rather than by reference.
        /// </summary>
        public override bool Equals(object obj)
        {
            Module module = obj as Module;

            if (module == null)
            {
                return false;
            }

            return this.biome == module.biome;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    [System.Serializable]
    public class Slot
    {
        public int x { get; private set; }
        public int y { get; private set; }

        [SerializeField] private bool _isCollapsed = false;

        /// <summary>
        /// Only SetPredefined sets this, and no member here clears it. Reverts and CreateSlotAsync
        /// skip predefined slots.
        /// </summary>
        public bool isPredefined { get; private set; }
        /// <summary>
        /// WFCFunctions fills this with the slots that were changed while this slot was being
        /// resolved.
        /// </summary>
        public List<Slot> modifiedSlots = new List<Slot>();
        /// <summary>
        /// RevertModifiedSlotAsync increments this each time the slot is reverted while it is
        /// collapsed and drawn. Once the count exceeds 3, DealWithInvalidSlot widens its reverts.
        /// </summary>
        public int reversionCount = 0;

        public HexCell hexCell { get; private set; }

        public bool isCollapsed { 
            get { return _isCollapsed; }
            private set { _isCollapsed = value; }
        }

        /// <summary>
        /// Index 0 holds the current set. Inserting and removing at 0 make the list work as a
        /// stack.
        /// </summary>
        [SerializeField] private List<PossibleModules> possibleModulesStack;
        public int possibleModulesStackCount => possibleModulesStack.Count;

        public Slot(int x, int y, List<Module> possibleModules)
        {
            this.x = x;
            this.y = y;

            possibleModulesStack = new List<PossibleModules>();

            // The initial full set is the bottom level. Popping it leaves an empty stack and an
            // empty candidate list.
            PushPossibleModules(new PossibleModules(possibleModules));
        }

        public void SetPredefined()
        {
            isPredefined = true;
        }

        public bool IsBiomePossible(Biome biome)
        {
            foreach (Module module in GetPossibleModulesList())
            {
                if (module.biome == biome)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Pushes a set with one module, which marks the slot as collapsed.
        /// </summary>
        public PossibleModules SetModule(Module module)
        {
            return PushPossibleModules(new PossibleModules(module));
        }

        public PossibleModules SetPossibleModules(List<Module> possibleModules)
        {
            return PushPossibleModules(new PossibleModules(possibleModules));
        }

        /// <summary>
        /// Returns the live list inside the top entry, not a copy, so changing it changes the slot.
        /// With an empty stack, a new empty list is returned.
        /// </summary>
        public List<Module> GetPossibleModulesList()
        {
            var possibleModules = GetPossibleModules();

            if (possibleModules != null)
            {
                return possibleModules.possibleModules;
            }

            return new List<Module>();
        }

        public PossibleModules GetPossibleModules()
        {
            if (possibleModulesStack.Count > 0)
            {
                return possibleModulesStack[0];
            }

            return null;
        }

        /// <summary>
        /// Returns the set that a pop would restore, or null when only the base level remains.
        /// </summary>
        public PossibleModules GetPrevPossibleModules()
        {
            if (possibleModulesStack.Count > 1)
            {
                return possibleModulesStack[1];
            }

            return null;
        }

        public PossibleModules PushPossibleModules(PossibleModules possibleModules)
        {
            // Inserting at 0 keeps the older sets below for later reverts. For example, a stack
            // [{A,B,C}] becomes [{A},{A,B,C}] after SetModule(A), and isCollapsed turns true. A
            // pop then returns {A} and restores {A,B,C}.
            possibleModulesStack.Insert(0, possibleModules);
            isCollapsed = possibleModules.possibleModules.Count == 1;

            return possibleModulesStack[0];
        }

        public PossibleModules PopPossibleModules()
        {
            if (possibleModulesStackCount > 0)
            {
                var oldPossibleModules = GetPossibleModules();
                possibleModulesStack.RemoveAt(0);
                // The restored set decides isCollapsed by the same rule as a push.
                isCollapsed = GetPossibleModulesList().Count == 1;
                return oldPossibleModules;
            }

            // An empty stack makes the pop return null.
            return null;
        }

        public void SetHexCell(HexCell hexCell)
        {
            this.hexCell = hexCell;
        }

        public Vector2Int GetCoordinates()
        {
            return new Vector2Int(x, y);
        }
    }

    [System.Serializable]
    public class PossibleModules
    {
        /// <summary>
        /// Every constructor copies the given modules into a new list, so later edits to the
        /// caller's list do not reach a stacked level.
        /// </summary>
        [SerializeField] private List<Module> _possibleModule = new List<Module>();
        public List<Module> possibleModules => _possibleModule;

        public PossibleModules(PossibleModules possibleModules)
        {
            _possibleModule = new List<Module>(possibleModules.possibleModules);
        }

        public PossibleModules(List<Module> possibleModules)
        {
            _possibleModule = new List<Module>(possibleModules);
        }

        public PossibleModules(Module possibleModule)
        {
            _possibleModule = new List<Module>() { possibleModule };
        }
    }
}
