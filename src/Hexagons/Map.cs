/*
 * Scene component that drives the hexagonal map build. On Start it seeds UnityEngine.Random from
 * the seed string, hands the inspector settings and its two drawing callbacks to the static
 * WFCHelper and WFCFunctions, and runs CreateMap as a cancellable task. CreateMap computes the
 * collapse order, resets the slot grid, places the sea border and preset tiles, and then resolves
 * the remaining slots, logging whether a fully valid map was reached. SetHexagon and RemoveHexagon
 * are how the solver shows or discards the game object for a slot whenever its possibilities
 * change or it is reverted.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SelviNia.Utilities;
using UnityEngine;

namespace SelviNia.WFC.Test.Hexagons
{
    public class Map : MonoBehaviour
    {
        public const float outerRadius = 10f;
        /// <summary>
        /// 0.866025404 is √3/2, so innerRadius is 10 × 0.866 ≈ 8.66 and innerToOuter ≈ 1.155.
        /// </summary>
        public const float outerToInner = 0.866025404f;
        public const float innerToOuter = 1f / outerToInner;
        public const float innerRadius = outerRadius * outerToInner;

        [SerializeField] private int mapDimensions = 5;
        [SerializeField] private bool offset = false;
        [SerializeField] private string seed = "seed";

        [SerializeField] private bool makeOuterSlotsWater = true;
        [SerializeField] private bool usePredefinedSlots = true;
        [SerializeField] private List<PredefinedSlot> predefinedSlots = new List<PredefinedSlot>();

        [Header("stuff")]
        [SerializeField] private bool log = true;

        [SerializeField] private ModuleInfos moduleInfos;
        [SerializeField] private BiomeInfos biomeInfos;

        private List<Module> allPossibleModules = new List<Module>();

        [SerializeField] private HexCell hexagonPrefab;
        [SerializeField] private float buildDelaySec = 0.05f;
        [SerializeField] private float revertDelaySec = 0.025f;

        private Slot[] slots;
        /// <summary>
        /// Passed to WFCFunctions as the number of full passes over the slot order before
        /// CreateSlotsAsync gives up.
        /// </summary>
        private int maxLoops = 5;

        private CancellationTokenSource cancellationTokenSource;

        [System.Serializable]
        public class PredefinedSlot
        {
            public Vector2Int coordinates;
            public Biome biome;
        }

        [System.Serializable]
        public enum CollapseStyle { FromZero, InnerToOuter, OuterToInner, Ripple, BothSides }

        [System.Serializable]
        public enum NeighborCountStyle { OnlyDetermined, DeterminedAndEmpty, EmptyAndTypeConstraints }

        private void Start()
        {
            // The same source is passed to WFCFunctions and to every WaitOrCancel call, so
            // cancelling it on quit reaches the running build.
            cancellationTokenSource = new CancellationTokenSource();
            Initialize();
        }

        private void OnApplicationQuit()
        {
            cancellationTokenSource.Cancel();
        }

        private void Initialize()
        {
            Random.InitState(seed.GetHashCode());
            WFCHelper.InitializeHelper(mapDimensions, offset, biomeInfos);
            // WFCFunctions.Initialize only stores these values. It must run before CreateMap,
            // because InitializeDefaults and every later step read moduleInfos, dimensions and the
            // callbacks from these statics.
            WFCFunctions.Initialize(mapDimensions, 
                moduleInfos, 
                biomeInfos, 
                neighborCountStyle, 
                log, 
                maxLoops, 
                buildDelaySec, 
                revertDelaySec, 
                SetHexagon, 
                RemoveHexagon,
                cancellationTokenSource);

            Debug.Log($"START WFC");
            // Without a ModuleInfos asset nothing is built, since InitializeDefaults iterates its
            // module list.
            if (moduleInfos != null)
            {
                TaskHelper.LogExceptions(TaskHelper.WaitOrCancel(CreateMap(mapDimensions), cancellationTokenSource));
            }
        }

        private async Task CreateMap(int dimensions)
        {
            // The order is computed before the slots are rebuilt. CreateSlotsAsync skips any
            // negative index in it.
            List<int> slotOrder = WFCHelper.CalculateOrder(
                radialCollapseStyle, 
                makeOuterSlotsWater,
                usePredefinedSlots,
                predefinedSlots);
            WFCFunctions.InitializeDefaults(dimensions);

            // Preset and border collapses run before the ordered pass, so their propagation has
            // already narrowed the neighbouring slots. CreateSlotAsync later treats these
            // predefined slots as valid without touching them.
            await TaskHelper.LogExceptions(TaskHelper.WaitOrCancel(WFCFunctions.CreatePredefinedSlotsAsync(makeOuterSlotsWater, usePredefinedSlots ? predefinedSlots : null), cancellationTokenSource));

            // CreateSlotsAsync returns null after maxLoops passes that each left some slot
            // invalid.
            if (await WFCFunctions.CreateSlotsAsync(slotOrder) != null)
            {
                Debug.LogFormat("####################################################### VALID");
            }
            else
            {
                Debug.LogFormat("####################################################### INVALID");
            }
            Debug.LogFormat("####################################################### DONE");
        }

        [SerializeField] private CollapseStyle radialCollapseStyle;
        [SerializeField] private NeighborCountStyle neighborCountStyle;

        private static int maxNeighborsCount = 6;

        private void SetHexagon(Slot slot)
        {
            Vector2Int coordinates = slot.GetCoordinates();

            Vector3 position;
            if (offset)
            {
                // The offset layout shifts odd rows by half a cell. With an inner diameter of
                // 17.32, cell (2,1) lands at x = 2.5 × 17.32 ≈ 43.3 and cell (2,2) at x ≈ 34.6.
                position.x = (coordinates.x + coordinates.y % 2 * 0.5f) * (innerRadius * 2f);
            }
            else
            {
                // This layout shifts every row by another half cell, so (2,2) lands at x = 3 ×
                // 17.32 ≈ 52.0.
                position.x = (coordinates.x + coordinates.y * 0.5f) * (innerRadius * 2f);
            }
            position.y = 0f;
            // Rows are 1.5 × outerRadius = 15 units apart on z.
            position.z = (coordinates.y) * (outerRadius * 1.5f);

            // Only the first call for a slot instantiates a cell. Later calls reuse it and just
            // refresh its look.
            if (slot.hexCell == null)
            {
                HexCell hexCell = Instantiate(hexagonPrefab, position, Quaternion.identity, this.transform);
                hexCell.SetCoordinates(coordinates);
                hexCell.gameObject.name = "Hexagon " + slot.GetCoordinates().ToString();
                slot.SetHexCell(hexCell);
            }

            slot.hexCell.SetInfos(biomeInfos, slot);
        }

        private void RemoveHexagon(Slot slot)
        {
            if (slot.hexCell != null)
            {
                // Destroying the object and clearing the reference makes the next SetHexagon for
                // this slot instantiate a fresh cell.
                Destroy(slot.hexCell.gameObject);
                slot.SetHexCell(null);
            }
        }
    }
}
