/*
 * Static solver for the hexagon map: a wave-function-collapse style search with backtracking. All
 * state is static and shared. Initialize stores the settings and drawing callbacks,
 * InitializeDefaults builds the slot grid and a precomputed random table,
 * CreatePredefinedSlotsAsync fixes the sea border and preset tiles, and CreateSlotsAsync then
 * resolves the slots in the given order. To resolve a slot, the solver filters its candidates by
 * the adjacency and count rules, draws one by weight, collapses the slot and propagates the change
 * through its neighbours. On failure the pushed changes are popped and other candidates are tried,
 * and DealWithInvalidSlot reverts collapsed neighbours to make room.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelviNia.Utilities;
using SelviNia.WFC.Test.Hexagons;
using UnityEngine;
using Helper = SelviNia.Utilities.Helper;
namespace SelviNia.WFC.Test.Hexagons
{
    public static class WFCFunctions
    {
        /// <summary>
        /// Gates every Debug log in this class. The log strings are still built when it is false.
        /// </summary>
        public static bool log;
        /// <summary>
        /// The number of full passes CreateSlotsAsync makes over the slot order before it returns
        /// null.
        /// </summary>
        private static int maxLoops;
        private static float buildDelaySec;
        private static float revertDelaySec;
        private static int dimensions;
        private static ModuleInfos moduleInfos;
        private static BiomeInfos biomeInfos;
        private static Map.NeighborCountStyle neighborCountStyle;
        /// <summary>
        /// A neighbour cap equal to this value counts as no cap, and the value also sizes the
        /// random table.
        /// </summary>
        private static int maxNeighborsCount = 6;
        /// <summary>
        /// Once the invalid slot's reversionCount is above this value, DealWithInvalidSlot also
        /// reverts second-ring neighbours. With 3, that starts at its fourth revert.
        /// </summary>
        private static int maxRevertCount = 3;
        /// <summary>
        /// Holds one Module per ModuleInfo and is rebuilt by InitializeDefaults. Every slot starts
        /// from a copy of it, and DealWithInvalidSlot falls back to it when the slot's own set
        /// gives no valid choice.
        /// </summary>
        private static List<Module> allPossibleModules = new List<Module>();
        /// <summary>
        /// Called whenever a slot's candidate set is pushed or restored. Map uses it to create or
        /// refresh the hex cell.
        /// </summary>
        private static System.Action<Slot> onSlotDefined;
        /// <summary>
        /// Called before a collapsed, drawn slot is popped. Map uses it to destroy the hex cell.
        /// </summary>
        private static System.Action<Slot> onSlotReverted;
        /// <summary>
        /// Indexed through WFCHelper.CoordinatesToIndex. InitializeDefaults creates every slot.
        /// </summary>
        public static Slot[] slots;
        static CancellationTokenSource cancellationTokenSource;
        // Optimize RandomInt
        public static int modulesMaxCount;

        /// <summary>
        /// The number of values stored per row. GetRandomInt cycles through them, so each row's
        /// sequence repeats after this many draws.
        /// </summary>
        public static int randomCount;
        public static int[,] semiRandoms;
        /// <summary>
        /// A cursor for each row of semiRandoms, advanced by GetRandomInt.
        /// </summary>
        public static int[] semiRandomIndices;
        /// <summary>
        /// Only stores the arguments. It must be called before InitializeDefaults and before any
        /// async step, since they all read these statics.
        /// </summary>
        public static void Initialize(int dimensions, ModuleInfos moduleInfos, BiomeInfos biomeInfos, Map.NeighborCountStyle neighborCountStyle, bool log, int maxLoops, float buildDelaySec, float revertDelaySec, System.Action<Slot> onSlotDefined, System.Action<Slot> onSlotReverted, CancellationTokenSource cancellationTokenSource)
        {
            WFCFunctions.dimensions = dimensions;
            WFCFunctions.moduleInfos = moduleInfos;
            WFCFunctions.biomeInfos = biomeInfos;
            WFCFunctions.neighborCountStyle = neighborCountStyle;
            WFCFunctions.log = log;
            WFCFunctions.maxLoops = maxLoops;
            WFCFunctions.buildDelaySec = buildDelaySec;
            WFCFunctions.revertDelaySec = revertDelaySec;
            WFCFunctions.onSlotDefined = onSlotDefined;
            WFCFunctions.onSlotReverted = onSlotReverted;
            WFCFunctions.cancellationTokenSource = cancellationTokenSource;
        }

        /// <summary>
        /// Resets the solver for a new map. The module list is cleared first so repeated calls do
        /// not pile up modules. Every slot gets the full module set as its base level, and the
        /// random table is refilled. The table's column count comes from the dimensions stored by
        /// Initialize, not from this parameter.
        /// </summary>
        public static void InitializeDefaults(int dimensions)
        {
            allPossibleModules.Clear();
            foreach (ModuleInfo mInfo in moduleInfos.moduleInfos)
            {
                allPossibleModules.Add(new Module(mInfo.biome));
            }
            slots = new Slot[dimensions * dimensions];
            for (int colum = 0; colum < dimensions; colum++)
            {
                for (int row = 0; row < dimensions; row++)
                {
                    // Each Slot receives the shared list, but its PossibleModules constructor
                    // copies it, so no two slots share a candidate list.
                    slots[WFCHelper.CoordinatesToIndex(colum, row, dimensions)] = new Slot(colum, row, allPossibleModules);
                }
            }

            // Optimize RandomInt
            randomCount = WFCFunctions.dimensions;
            // Sized for the largest weighted list GetRandomWeightedModuleFromList can build: n
            // candidates × 6 neighbours × n modules per neighbour × weight 10. With 4 module infos
            // that is 4 × 4 × 6 × 10 = 960 rows.
            modulesMaxCount = moduleInfos.moduleInfos.Count* moduleInfos.moduleInfos.Count * maxNeighborsCount * 10;
            semiRandoms = new int[modulesMaxCount, randomCount];
            semiRandomIndices = new int[modulesMaxCount];
            for (int i = 0; i < modulesMaxCount; i++)
            {
                for (int j = 0; j < randomCount; j++)
                {
                    // Row i serves GetRandomInt(i + 1), so its values come from
                    // Helper.RandomRange(0, i + 1). Row 2, for example, holds draws for a list of
                    // three entries.
                    semiRandoms[i, j] = Helper.RandomRange(0, i + 1);
                }
                semiRandomIndices[i] = 0;
            }
        }

        /// <summary>
        /// With makeOuterSlotsWater the outer ring becomes Sea before any preset tile is placed, so
        /// preset tiles are propagated against the sea border.
        /// </summary>
        public static async Task<Slot[]> CreatePredefinedSlotsAsync(bool makeOuterSlotsWater, List<Map.PredefinedSlot> predefinedSlots = null)
        {

            // Without makeOuterSlotsWater, the loop runs over an empty list.
            foreach (int sideSlot in makeOuterSlotsWater ? WFCHelper.GetOuterSlots(dimensions) : new List<int>())
            {
                Slot slotOutside = slots[sideSlot];
                Module moduleSea = new Module(Biome.Sea);
                // Marking the slot predefined before Collapse makes Collapse force the given
                // module even when filtering left no candidates. It also keeps later reverts and
                // CreateSlotAsync away from the slot.
                slotOutside.SetPredefined();
                // Each border collapse propagates into neighbouring slots before the next border
                // slot is placed.
                await Collapse(slotOutside, moduleSea, neighborCountStyle);
            }

            if (predefinedSlots != null)
            {
                foreach (Map.PredefinedSlot predefinedSlot in predefinedSlots)
                {
                    // A preset whose x or y is at or beyond the map size is skipped.
                    if (predefinedSlot.coordinates.x < dimensions && predefinedSlot.coordinates.y < dimensions)
                    {
                        int predefinedSlotIndex = WFCHelper.CoordinatesToIndex(predefinedSlot.coordinates, dimensions);
                        Slot slotPredefined = slots[predefinedSlotIndex];
                        Module modulePredefined = new Module(predefinedSlot.biome);
                        slotPredefined.SetPredefined();
                        await Collapse(slotPredefined, modulePredefined, neighborCountStyle);
                    }
                }
            }

            await TaskHelper.WaitOrCancel(TaskHelper.DelayTask(buildDelaySec), cancellationTokenSource);

            return slots;
        }

        /// <summary>
        /// Each pass walks the whole order and ANDs the slot results, so one failure makes the pass
        /// invalid. Collapsed slots count as valid at once, so later passes only work on slots left
        /// open. Returns the array on the first fully valid pass, or null after maxLoops failed
        /// passes (5 with Map's setting).
        /// </summary>
        public static async Task<Slot[]> CreateSlotsAsync(List<int> slotOrder)
        {
            int loop = 0;

            while (loop < maxLoops)
            {
                bool isValid = true;

                for (int index = 0; index < slotOrder.Count; index++)
                {
                    int slotIndex = slotOrder[index];
                    // Negative entries in the order are skipped.
                    if (slotIndex > -1)
                    {
                        Slot slot = slots[slotIndex];
                        CollapseResult res = await TaskHelper.LogExceptions(TaskHelper.WaitOrCancel(CreateSlotAsync(slot), cancellationTokenSource));
                        isValid &= res.isValid;
                    }
                }
                if (isValid)
                {
                    return slots;
                }
                loop++;
            }
            return null;
        }

        /// <summary>
        /// Resolves one slot and reports whether it ended up consistent. Predefined and already
        /// collapsed slots succeed without change. An open slot is filtered first. With no
        /// candidates it goes straight to DealWithInvalidSlot; otherwise ChoseSlotAsync tries them.
        /// If that still fails, DealWithInvalidSlot runs again, and when it succeeds the slot is
        /// refiltered and chosen once more, and that result is returned as it is.
        /// </summary>
        public static async Task<CollapseResult> CreateSlotAsync(Slot slot)
        {
            if (slot.isPredefined)
            {
                // Clearing the list means no earlier changes are recorded against a predefined
                // slot.
                slot.modifiedSlots = new List<Slot>();
                return new CollapseResult(true);
            }
            else
            {
                bool isValid = true;

                if (slot.isCollapsed)
                {
                    isValid = true;
                }
                else
                {
                    await TaskHelper.WaitOrCancel(TaskHelper.DelayTask(buildDelaySec), cancellationTokenSource);

                    List<Module> possibleModules = await GetPossibleFilteredModules(slot);

                    if (possibleModules.Count == 0)
                    {
                        if (log) Debug.LogWarningFormat("^^^^^^^^^^ EMPTY SLOT/ FILTERED MODULES {0}", slot.GetCoordinates());
                        CollapseResult res3 = await DealWithInvalidSlot(slot);
                        isValid = res3.isValid;
                        // A copy is stored, so later edits to the result list do not alter the
                        // slot's record.
                        slot.modifiedSlots = new List<Slot>(res3.modifiedSlots);
                    }
                    else
                    {
                        CollapseResult res = await ChoseSlotAsync(slot, neighborCountStyle, possibleModules);
                        isValid = res.isValid;
                        slot.modifiedSlots = new List<Slot>(res.modifiedSlots);
                    }
                }

                if (isValid)
                {
                    return new CollapseResult(true);
                }
                else
                {
                    if(log)
                        Debug.LogWarningFormat("++++++++++ GO BACK TO PREVIOUS from {0} biome: {1}", slot.GetCoordinates(), slot.GetPossibleModulesList().Count > 0 ? (object)slot.GetPossibleModulesList()[0].biome : "NULL");
                    // Only the validity of this second backtrack decides whether one more choice
                    // is attempted.
                    if ((await DealWithInvalidSlot(slot)).isValid)
                    {
                        List<Module> possibleModules = await GetPossibleFilteredModules(slot);
                        return await ChoseSlotAsync(slot, neighborCountStyle, possibleModules);
                    }
                    else
                    {
                        return new CollapseResult(false);
                    }
                }
            }
        }

        /// <summary>
        /// Backtracks around a slot that has no workable candidate. Every collapsed, non-predefined
        /// neighbour is popped one level. If the invalid slot has itself been reverted more than
        /// maxRevertCount times, those neighbours' own collapsed neighbours are popped too. The
        /// slot is then chosen from its current set, falling back to all modules. On success, each
        /// reverted neighbour is refiltered and chosen again. The result is valid only if the slot
        /// and every reverted neighbour succeed, and the changed slots are both returned and stored
        /// on the invalid slot.
        /// </summary>
        public static async Task<CollapseResult> DealWithInvalidSlot(Slot invalidSlot)
        {
            if(log)
                Debug.LogErrorFormat("°°°°°°°°°°° DEAL WITH INVALID SLOT {0}", invalidSlot.GetCoordinates());
            List<Slot> modifiedSlots = new List<Slot>();
            List<Slot> revertedSlots = new List<Slot>();
            // The list is taken once before any revert, so popping a neighbour does not change
            // which slots the loop visits.
            List<Slot> collapsedNeighborSlots = WFCHelper.GetCollapsedNeighborSlots(invalidSlot, slots);
            foreach (Slot neighbor in collapsedNeighborSlots)
            {
                if (!neighbor.isPredefined)
                {
                    if(log)
                        Debug.LogWarningFormat("°°°°°° REVERT MODIFIED SLOT {0} (INVALID {1})", neighbor.GetCoordinates(), invalidSlot.GetCoordinates());
                    await RevertModifiedSlotAsync(neighbor);
                    modifiedSlots.Add(neighbor);
                    revertedSlots.Add(neighbor);
                    await TaskHelper.WaitOrCancel(TaskHelper.DelayTask(revertDelaySec), cancellationTokenSource);

                    // The invalid slot's reversionCount rises only when the slot itself was popped
                    // while collapsed. After four such reverts, 4 > 3 and the second ring is
                    // reverted too.
                    if (invalidSlot.reversionCount > maxRevertCount)
                    {
                        foreach (Slot neighborNeighbor in WFCHelper.GetCollapsedNeighborSlots(neighbor, slots))
                        {
                            if (!neighborNeighbor.isPredefined)
                            {
                                await RevertModifiedSlotAsync(neighborNeighbor);
                                modifiedSlots.Add(neighborNeighbor);
                                revertedSlots.Add(neighborNeighbor);
                                await TaskHelper.WaitOrCancel(TaskHelper.DelayTask(revertDelaySec), cancellationTokenSource);
                            }
                        }
                    }
                }
            }

            CollapseResult res = await ChoseSlotAsync(invalidSlot, neighborCountStyle, invalidSlot.GetPossibleModulesList());
            if (!res.isValid)
            {
                // Retries with every module when the slot's narrowed set gives no valid choice.
                res = await ChoseSlotAsync(invalidSlot, neighborCountStyle, allPossibleModules);
            }
            if (res.isValid)
            {
                bool isValid = true;
                // Neighbours are chosen again in the order they were reverted. A failure here does
                // not stop the loop, but it makes the whole result invalid.
                foreach (Slot neighbor in revertedSlots)
                {
                    if (!neighbor.isPredefined)
                    {
                        List<Module> possibleModules = await GetPossibleFilteredModules(neighbor);
                        CollapseResult res2 = await ChoseSlotAsync(neighbor, neighborCountStyle, possibleModules);
                        isValid &= res2.isValid;
                        modifiedSlots.AddRange(res2.modifiedSlots);
                    }
                }
                invalidSlot.modifiedSlots = new List<Slot>(modifiedSlots);
                return new CollapseResult(isValid, modifiedSlots);
            }
            else
            {
                invalidSlot.modifiedSlots = new List<Slot>(modifiedSlots);
                return new CollapseResult(false, modifiedSlots);
            }
        }

        public static async Task<List<Module>> GetPossibleFilteredModules(Slot slot)
        {
            return await GetPossibleFilteredModules(slot, neighborCountStyle);
        }
        public static async Task<List<Module>> GetPossibleFilteredModules(Slot slot, Map.NeighborCountStyle neighborCountStyle)
        {
            List<Module> possibleModules = slot.GetPossibleModulesList();
            // The filter runs with before set, so each candidate is checked as if it were already
            // placed. Intersect then keeps the result within the slot's current set.
            List<Module> possibleFilteredModules = await FilterPossibleModules(slot, neighborCountStyle, true);
            return possibleFilteredModules.Intersect(possibleModules).ToList();
        }

        public static async Task RevertModifiedSlotsAsync(Slot invalidSlot, List<Slot> modifiedSlots)
        {
            // Pops the slot first, then the list in reverse.
            await RevertModifiedSlotAsync(invalidSlot);
            await RevertModifiedSlotsAsync(modifiedSlots);
        }
        public static async Task RevertModifiedSlotsAsync(List<Slot> modifiedSlots)
        {
            // Walking backwards undoes the newest pushes first, matching the order in which
            // Collapse recorded them. A slot listed twice is popped twice, once for each push it
            // received.
            for (int i = modifiedSlots.Count - 1; i >= 0; i--)
            {
                Slot slot = modifiedSlots[i];
                if (slot != null)
                {
                    await RevertModifiedSlotAsync(slot);
                }
            }
        }

        /// <summary>
        /// Undoes one level of a slot's candidate stack, and leaves predefined slots alone. A
        /// collapsed, drawn slot counts a reversion and has its hex removed through onSlotReverted.
        /// The top set is then popped, and onSlotDefined redraws the slot from the restored set.
        /// Popping the base level leaves an empty set, which the hex cell shows as ERROR. The stack
        /// must not be empty, because the popped set's modules are read directly.
        /// </summary>
        public static async Task RevertModifiedSlotAsync(Slot invalidSlot)
        {
            if (!invalidSlot.isPredefined)
            {
                if(log)
                    Debug.LogWarningFormat("## REVERT SLOT {0}", invalidSlot.GetCoordinates());
                await TaskHelper.WaitOrCancel(TaskHelper.DelayTask(revertDelaySec), cancellationTokenSource);

                // A slot that is open or not drawn is popped without counting a reversion.
                if (invalidSlot.isCollapsed && invalidSlot.hexCell != null)
                {
                    invalidSlot.reversionCount++;
                    onSlotReverted?.Invoke(invalidSlot);
                }
                await TaskHelper.WaitOrCancel(TaskHelper.DelayTask(revertDelaySec), cancellationTokenSource);

                PossibleModules revertedPossibleModules = invalidSlot.PopPossibleModules();
                string poppedText = "";
                foreach (Module module in revertedPossibleModules.possibleModules)
                {
                    poppedText += module.biome.ToString() + " ";
                }
                poppedText += "-> ";
                foreach (Module module in invalidSlot.GetPossibleModulesList())
                {
                    poppedText += module.biome.ToString() + " ";
                }
                if(log)
                    Debug.LogWarningFormat("## REVERTED SLOT {0}: {1}", invalidSlot.GetCoordinates(), poppedText);

                onSlotDefined?.Invoke(invalidSlot);
            }
        }

        //Collapse a slot
        public static async Task<CollapseResult> ChoseSlotAsync(Slot slot, Map.NeighborCountStyle neighborCountStyle, List<Module> possibleModules)
        {
            List<Slot> modifiedSlots = new List<Slot>();

            bool isValid = false;
            int possibilities = possibleModules.Count;
            List<Module> countingPossibleModules = new List<Module>(possibleModules);

            string s = "";
            foreach (Module m in countingPossibleModules)
            {
                s += " " + m.biome.ToString();
            }

            if(log)
                Debug.LogFormat("#################### CHOSE SLOT: {0} filtered possibilities: {1} ={2}", slot.GetCoordinates(), possibilities, s);
            if (possibilities > 0)
            {
                for (int i = 0; i < possibilities; i++)
                {
                    Module module = await GetRandomWeightedModuleFromFilteredList(slot, countingPossibleModules);
                    if (module != null)
                    {
                        countingPossibleModules.Remove(module);

                        // The defined module becomes the slot's new set, and the slot plus every
                        // neighbour changed by propagation are recorded.
                        CollapseResult res = await Collapse(slot, module, possibleModules, neighborCountStyle);
                        isValid = res.isValid;
                        modifiedSlots = new List<Slot>(res.modifiedSlots);
                        
                        // The slot is redrawn after every attempt, whether the attempt succeeded
                        // or not.
                        onSlotDefined?.Invoke(slot);
                        if(log)
                            Debug.LogFormat("#################### COLLAPSED SLOT: {0} valid: {1}", slot.GetCoordinates(), isValid);
                        if (isValid)
                        {
                            return new CollapseResult(isValid, modifiedSlots);
                        }
                        else
                        {
                            // The modified list includes the slot itself whenever its set changed,
                            // so this also restores the slot.
                            await RevertModifiedSlotsAsync(modifiedSlots);
                            modifiedSlots.Clear();
                        }
                    }
                    else
                    {
                        if(log)
                            Debug.LogWarningFormat("### RANDOM NULL MODULE {0}", slot.GetCoordinates());
                    }
                }
            }
            else
            {
                if(log)
                    Debug.LogWarningFormat("### EMPTY FILTERED POSSIBILITIES {0}", slot.GetCoordinates());
            }
            if (!isValid && log)
            {
                Debug.LogWarningFormat("################ DONE CHOSE SLOT: {0} filtered possibilities: INVALID", slot.GetCoordinates());
            }

            return new CollapseResult(isValid, modifiedSlots);
        }

        public static async Task<CollapseResult> Collapse(Slot slot, Module definedModule, Map.NeighborCountStyle neighborCountStyle)
        {
            // When called for a neighbour with no defined module, these filtered candidates become
            // the slot's new set.
            List<Module> possibleModules = await GetPossibleFilteredModules(slot);
            return await Collapse(slot, definedModule, possibleModules, neighborCountStyle);
        }
        /// <summary>
        /// Applies a new candidate set to a slot and propagates it. A predefined slot is forced to
        /// the defined module. The new set is the defined module alone when one is given, or else
        /// the candidates passed in. An empty set fails without pushing anything. A set that
        /// WFCHelper.IsEqualTo reports as unchanged succeeds without pushing or propagating, which
        /// ends the recursion along that path.
        /// </summary>
        public static async Task<CollapseResult> Collapse(Slot slot, Module definedModule, List<Module> possibleModules, Map.NeighborCountStyle neighborCountStyle)
        {
            List<Module> possibleModulesBeforeStart = slot.GetPossibleModulesList();
            List<Slot> modifiedSlots = new List<Slot>();

            if (slot.isPredefined)
            {
                if (definedModule != null)
                {
                    possibleModules = new List<Module>() { definedModule };
                }
                else
                {
                    possibleModules = new List<Module>(possibleModules);
                }
            }

            if (possibleModules.Count > 0)
            {
                // An unchanged single module means the slot is already settled, so the method
                // returns before the defined module is applied.
                if (WFCHelper.IsEqualTo(possibleModules, possibleModulesBeforeStart) && possibleModules.Count == 1)
                {
                    return new CollapseResult(true, modifiedSlots);
                }

                if (definedModule != null)
                {
                    possibleModules = new List<Module>() { definedModule };
                }

                if (!WFCHelper.IsEqualTo(possibleModules, possibleModulesBeforeStart))
                {
                    if (possibleModules.Count == 1)
                    {
                        slot.SetModule(possibleModules[0]);
                        onSlotDefined?.Invoke(slot);
                        modifiedSlots.Add(slot);
                    }
                    else
                    {
                        slot.SetPossibleModules(possibleModules);
                        onSlotDefined?.Invoke(slot);

                        modifiedSlots.Add(slot);
                    }

                    // A changed set has been pushed and recorded, so each neighbour is now
                    // refiltered against it. For example, defining {A} on a slot that held {A,B}
                    // narrows a neighbour {A,B}, where B may not border A, to {A}, which then
                    // spreads to its own neighbours. The first neighbour failure returns false
                    // with every slot modified so far, and the caller pops them.
                    List<Slot> neighborSlots = WFCHelper.GetNeighborSlots(slot, slots);
                    foreach (Slot neighborSlot in neighborSlots)
                    {
                        CollapseResult res = await Collapse(neighborSlot, null, neighborCountStyle);
                        if (!res.isValid)
                        {
                            modifiedSlots.AddRange(res.modifiedSlots);
                            return new CollapseResult(false, modifiedSlots);
                        }
                        else
                        {
                            modifiedSlots.AddRange(res.modifiedSlots);
                        }
                    }
                }
                return new CollapseResult(true, modifiedSlots);
            }
            else
            {
                return new CollapseResult(false, modifiedSlots);
            }
        }

        public static async Task<List<Module>> FilterPossibleModules(Slot slot, Map.NeighborCountStyle neighborCountStyle, bool before = false)
        {
            return await FilterPossibleModules(slot, slot.GetPossibleModulesList(), neighborCountStyle, before);
        }

        /// <summary>
        /// Keeps the modules that pass every rule, checked in this order: each neighbour must offer
        /// at least one module that may sit beside the candidate, including the mutual-neighbour
        /// test; then the candidate's own maximum and minimum neighbour counts; then the caps and
        /// minimums of collapsed neighbours. The first failing rule rejects the module. `before`
        /// treats the candidate as placed on this slot for the neighbour checks. The diagnostic
        /// text is built on every call and logged only when log is set.
        /// </summary>
        public static async Task<List<Module>> FilterPossibleModules(Slot slot, List<Module> modules, Map.NeighborCountStyle neighborCountStyle, bool before = false)
        {
            string passedText = $"## FILTER SLOT {slot.GetCoordinates()}: ";
            string failText = "";
            List<Module> passedModules = new List<Module>();
            foreach (Module possibleModule in modules)
            {
                failText += $"\nMODULE: {possibleModule.biome.ToString()}:";

                string adjacencyText = "\nADJANCENCY: ";
                string neigbText = "";
                string reqText = "\nREQUIREMENTS: ";
                bool isPossibleFlag = true;
                foreach (Slot neigbSlot in WFCHelper.GetNeighborSlots(slot, slots))
                {
                    // These are the slots that border both this slot and the neighbour.
                    // CanBeAdjacant requires each of them to stay fillable.
                    List<Slot> mutualNeighborSlots = WFCHelper.GetMutualNeighborSlots(slot, neigbSlot, slots);
                    neigbText += $"\n{neigbSlot.GetCoordinates()}: ";

                    bool canLeadToPossible = false;
                    foreach (Module neigbModule in neigbSlot.GetPossibleModulesList())
                    {
                        bool canBeAdjacantWith = CanBeAdjacant(possibleModule, neigbModule, mutualNeighborSlots);
                        canLeadToPossible |= canBeAdjacantWith;
                        neigbText += $"{neigbModule.biome} ";
                    }
                    neigbText += $"-> {canLeadToPossible} ";
                    // One neighbour with no compatible module, including one with no modules at
                    // all, is enough to reject the candidate.
                    isPossibleFlag &= canLeadToPossible;
                }
                neigbText = $"{adjacencyText} {isPossibleFlag} {neigbText}";

                if (isPossibleFlag)
                {
                    bool fitsOwnMaxRequirements = DoOwnMaxRequirementsFit(slot, possibleModule);
                    if (fitsOwnMaxRequirements)
                    {
                        bool fitsOwnMinRequirements = DoOwnMinRequirementsFit(slot, possibleModule, neighborCountStyle);
                        if (fitsOwnMinRequirements)
                        {
                            // A collapsed slot is already in its neighbours' counts, so the
                            // candidate is added only for a slot that is still open.
                            bool fitsNeighborsMaxRequirements = DoNeighborMaxRequirementsFit(slot, possibleModule, before && !slot.isCollapsed);
                            if (fitsNeighborsMaxRequirements)
                            {
                                bool fitsNeighborsMinRequirements = DoNeighborMinRequirementsFit(slot, possibleModule, neighborCountStyle, before);
                                if (fitsNeighborsMinRequirements)
                                {
                                    passedModules.Add(possibleModule);
                                    reqText += $"{possibleModule.biome} OK | ";
                                }
                                else
                                {
                                    reqText += $"{possibleModule.biome} neigh min req | ";
                                }
                            }
                            else
                            {
                                reqText += $"{possibleModule.biome} neigh max req | ";
                            }
                        }
                        else
                        {
                            reqText += $"{possibleModule.biome} own min req | ";
                        }
                    }
                    else
                    {
                        reqText += $"{possibleModule.biome} own max req | ";
                    }
                }
                failText += neigbText + reqText;
            }

            passedText += "-> POSSIBLE: ";
            foreach (Module module in passedModules)
            {
                passedText += $"{module.biome} ";
            }
            if (log) Debug.LogFormat("{0} {1}", passedText, failText);
            return passedModules;
        }

        /// <summary>
        /// Two biomes may sit side by side only if each lists the other as a possible neighbour.
        /// When the pair shares neighbouring slots, every shared slot must still hold some module
        /// that both biomes list. For A beside B with a shared slot holding {Sea, C}, the pair
        /// passes if A and B both list Sea or both list C. A shared slot with no modules fails the
        /// pair. Both biomes need a ModuleInfo entry, or the lookup returns null and the call
        /// throws.
        /// </summary>
        public static bool CanBeAdjacant(Module module, Module other, List<Slot> mutualNeighborSlots)
        {
            ModuleInfo moduleInfo = moduleInfos.GetModuleInfoByBiome(module.biome);
            ModuleInfo otherInfo = moduleInfos.GetModuleInfoByBiome(other.biome);

            if (moduleInfo.CanBePossibleNeighborBiome(other.biome)
            && otherInfo.CanBePossibleNeighborBiome(module.biome))
            {
                bool mutualsPossible = true;
                if (mutualNeighborSlots.Count > 0)
                {
                    foreach (Slot mutualNeighborSlot in mutualNeighborSlots)
                    {
                        // Each mutual slot needs at least one module that can border both tiles.
                        bool hasCommon = false;
                        foreach (Module mutualNeighborModule in mutualNeighborSlot.GetPossibleModulesList())
                        {
                            bool isCommon = moduleInfo.CanBePossibleNeighborBiome(mutualNeighborModule.biome)
                                && otherInfo.CanBePossibleNeighborBiome(mutualNeighborModule.biome);
                            if (isCommon)
                            {
                                hasCommon |= isCommon;
                            }
                        }
                        mutualsPossible &= hasCommon;
                    }
                    return mutualsPossible;
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Rejects a candidate when, for any listed neighbour biome with a cap below 6, more
        /// collapsed neighbours already have that biome than the cap allows. A cap of 2 on Sea, for
        /// example, fails with 3 collapsed Sea neighbours. Open neighbours are not counted here.
        /// </summary>
        public static bool DoOwnMaxRequirementsFit(Slot slot, Module possibleModule)
        {
            List<PossibleNeighborBiome> possibleNeighborBiomes = moduleInfos.GetModuleInfoByBiome(possibleModule.biome).possibleNeighborBiomes;

            foreach (PossibleNeighborBiome possibleNeighborBiome in possibleNeighborBiomes)
            {
                if (possibleNeighborBiome.maxNeighborCount < maxNeighborsCount)
                {
                    int neighborMaxRequirement = WFCHelper.GetCollapsedNeighborModules(slot, slots, possibleNeighborBiome.biome).Count;
                    if (neighborMaxRequirement > possibleNeighborBiome.maxNeighborCount)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rejects a candidate that can no longer reach a listed minimum. Take a minimum of 2 Sea
        /// neighbours, with 1 collapsed Sea neighbour and 2 more counted by
        /// GetUncollapsedNeighborModulesCount. That gives 1 + 2 = 3 and passes, but under
        /// OnlyDetermined the total is 1 and the candidate fails.
        /// </summary>
        public static bool DoOwnMinRequirementsFit(Slot slot, Module possibleModule, Map.NeighborCountStyle neighborCountStyle)
        {
            List<PossibleNeighborBiome> possibleNeighborBiomes = moduleInfos.GetModuleInfoByBiome(possibleModule.biome).possibleNeighborBiomes;

            foreach (PossibleNeighborBiome possibleNeighborBiome in possibleNeighborBiomes)
            {
                if (possibleNeighborBiome.minNeighborCount > 0)
                {
                    int neighborMinRequirement = WFCHelper.GetCollapsedNeighborModules(slot, slots, possibleNeighborBiome.biome).Count;
                    int neighborPossibilities = WFCHelper.GetUncollapsedNeighborModulesCount(slot, slots, possibleNeighborBiome.biome);
                    // With OnlyDetermined, only neighbours that are already collapsed count
                    // toward a minimum. Otherwise, uncollapsed neighbours that could still become
                    // the biome also count.
                    if (neighborCountStyle == Map.NeighborCountStyle.OnlyDetermined) neighborPossibilities = 0;

                    if (neighborMinRequirement + neighborPossibilities < possibleNeighborBiome.minNeighborCount)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks the caps of each collapsed, non-predefined neighbour, so placing this candidate
        /// cannot push that neighbour over its limit. The caps of predefined neighbours are not
        /// checked. With before set, the candidate counts as one more neighbour of its own biome. A
        /// neighbour that caps A at 2 and already has 2 collapsed A neighbours rejects candidate A
        /// with before (2 + 1 = 3 &gt; 2) and accepts it without before (2, within the cap).
        /// </summary>
        public static bool DoNeighborMaxRequirementsFit(Slot slot, Module possibleModule, bool before)
        {
            foreach (Slot neigbSlot in WFCHelper.GetCollapsedNeighborSlots(slot, slots))
            {
                if (!neigbSlot.isPredefined)
                {
                    // A collapsed slot holds exactly one module, so index 0 is that module.
                    Module neigbModule = neigbSlot.GetPossibleModulesList()[0];
                    List<PossibleNeighborBiome> collapsedNeighborBiomes = moduleInfos.GetModuleInfoByBiome(neigbModule.biome).possibleNeighborBiomes;

                    foreach (PossibleNeighborBiome possibleNeighborBiome in collapsedNeighborBiomes)
                    {
                        if (possibleNeighborBiome.maxNeighborCount < maxNeighborsCount)
                        {
                            int neighborMaxRequirement = WFCHelper.GetCollapsedNeighborModules(neigbSlot, slots, possibleNeighborBiome.biome).Count;
                            int biomeMaxRequirement = neighborMaxRequirement + (possibleModule.biome == possibleNeighborBiome.biome && before ? 1 : 0);
                            if (biomeMaxRequirement > possibleNeighborBiome.maxNeighborCount)
                            {
                                string failT = $"## MAX NEIGHB REQ {slot.GetCoordinates()} {possibleModule.biome}: {neigbSlot.GetCoordinates()} {neigbModule.biome} has too much neighbors {possibleNeighborBiome.biome} [{neighborMaxRequirement} + {((possibleModule.biome == possibleNeighborBiome.biome && before ? 1 : 0))} = {biomeMaxRequirement} > {possibleNeighborBiome.maxNeighborCount}]";
                                if(log)
                                    Debug.LogWarningFormat(failT);
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Checks that each collapsed, non-predefined neighbour can still reach its minimums if
        /// this candidate is placed. When the candidate has the required biome and before is set,
        /// the +1 and −1 move this slot from the open count to the collapsed count, so it is
        /// counted once. Take a neighbour needing 2 A, with 1 collapsed A and 2 open A-capable
        /// neighbours: candidate A gives (1 + 1) + (2 − 1) = 3. Under OnlyDetermined, candidate A
        /// gives 2, which is enough, while candidate B gives 1 and is rejected.
        /// </summary>
        public static bool DoNeighborMinRequirementsFit(Slot slot, Module possibleModule, Map.NeighborCountStyle neighborCountStyle, bool before)
        {
            foreach (Slot neigbSlot in WFCHelper.GetCollapsedNeighborSlots(slot, slots))
            {
                if (!neigbSlot.isPredefined)
                {
                    Module neigbModule = neigbSlot.GetPossibleModulesList()[0];
                    List<PossibleNeighborBiome> collapsedNeighborBiomes = moduleInfos.GetModuleInfoByBiome(neigbModule.biome).possibleNeighborBiomes;

                    foreach (PossibleNeighborBiome possibleNeighborBiome in collapsedNeighborBiomes)
                    {
                        if (possibleNeighborBiome.minNeighborCount > 0)
                        {
                            int withSameBiomeCollapsedNeighborCount = WFCHelper.GetCollapsedNeighborModules(neigbSlot, slots, possibleNeighborBiome.biome).Count
                                     + (possibleModule.biome == possibleNeighborBiome.biome && before ? 1 : 0);
                            int notWithSameBiomeUncollapsedNeighborCount = WFCHelper.GetUncollapsedNeighborModulesCount(neigbSlot, slots) - (possibleModule.biome == possibleNeighborBiome.biome && before ? 1 : 0);
                            int withPossibleBiomeUncollapsedNeighborCount = WFCHelper.GetUncollapsedNeighborModulesCount(neigbSlot, slots, possibleNeighborBiome.biome) - (possibleModule.biome == possibleNeighborBiome.biome && before ? 1 : 0);

                            int withPossibleMinRequirement = withSameBiomeCollapsedNeighborCount;
                            if (!(neighborCountStyle == Map.NeighborCountStyle.OnlyDetermined))
                            {
                                withPossibleMinRequirement += withPossibleBiomeUncollapsedNeighborCount;
                            }
                            if (withPossibleMinRequirement < possibleNeighborBiome.minNeighborCount)
                            {
                                string failT = $"## MIN NEIGHB REQ {slot.GetCoordinates()} {possibleModule.biome}: {neigbSlot.GetCoordinates()} {neigbModule.biome} has not enough neighbors {possibleNeighborBiome.biome} [collapsedWithBiome:{withSameBiomeCollapsedNeighborCount} + uncollapsedWithPossBiome:{withPossibleBiomeUncollapsedNeighborCount} (uncollapsed:{notWithSameBiomeUncollapsedNeighborCount}) = neighborsWith(possible)Biome:{withPossibleMinRequirement} < minRequirement:{possibleNeighborBiome.minNeighborCount}]";
                                if(log)
                                    Debug.LogWarningFormat(failT);

                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        public static async Task<Module> GetRandomWeightedModuleFromFilteredList(Slot slot, List<Module> modules)
        {
            // Filtering with before set means the draw only considers candidates that pass as if
            // they were placed on the slot.
            List<Module> filteredPossibleModules = await FilterPossibleModules(slot, modules, neighborCountStyle, true);
            return GetRandomWeightedModuleFromList(slot, filteredPossibleModules);
        }

        /// <summary>
        /// Draws a module with a weight summed over the neighbour slots and their possible modules.
        /// Each pair adds the neighbour biome's possibilityWeight for the candidate, or 1 if that
        /// biome does not list it. Take candidate A with one neighbour collapsed to Sea (Sea lists
        /// A with weight 3) and one neighbour holding {Sea, B}, where B does not list A: A gets 3 +
        /// 3 + 1 = 7 entries. A candidate whose neighbours hold no modules gets no entries, and an
        /// empty pool returns null.
        /// </summary>
        public static Module GetRandomWeightedModuleFromList(Slot slot, List<Module> modules)
        {
            List<Module> weightedModules = new List<Module>();
            Module module = null;
            string s = "from";

            foreach (Module m in modules)
            {
                s += " " + m.biome.ToString();
                foreach (Slot neighborSlot in WFCHelper.GetNeighborSlots(slot, slots))
                {
                    foreach (Module neigbModule in neighborSlot.GetPossibleModulesList())
                    {
                        PossibleNeighborBiome neigbBiome = moduleInfos.GetModuleInfoByBiome(neigbModule.biome).GetPossibleNeighborBiomeByBiome(m.biome);
                        int weight = neigbBiome != null ? neigbBiome.possibilityWeight : 1;
                        for (int i = 0; i < weight; i++)
                        {
                            weightedModules.Add(m);
                        }
                    }
                }
            }
            if (weightedModules.Count > 0)
                module = weightedModules[GetRandomInt(weightedModules.Count)];
            if(log)
                Debug.LogFormat("## GET {0} RANDOM MODULE [{1}]: {2}", slot.GetCoordinates(), s, module != null ? module.biome.ToString() : "NULL");
            return module;
        }

        /// <summary>
        /// Returns the next value from row maxExclusive − 1 of the table and advances that row's
        /// cursor, wrapping after randomCount draws. With randomCount 5, the sixth GetRandomInt(7)
        /// call returns the same value as the first. Zero or negative input returns 0.
        /// </summary>
        public static int GetRandomInt(int maxExclusive)
        {
            if (maxExclusive > 0)
            {
                int rowIndex = maxExclusive - 1;
                int prevRndIndex = semiRandomIndices[rowIndex];
                int rnd = semiRandoms[rowIndex, prevRndIndex];
                semiRandomIndices[rowIndex] = (prevRndIndex + 1) % randomCount;
                return rnd;
            }
            else
            {
                return 0;
            }
        }
    }
}
