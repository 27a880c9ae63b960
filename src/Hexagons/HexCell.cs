/*
 * Draws one hex tile of the map from a slot's current possibilities. A slot with one module shows
 * the hex mesh tinted with that biome's colour. A slot with several modules hides the mesh and
 * shows the candidate biome names as text on the UI element. A slot with none logs a warning and
 * shows both a red mesh and the text ERROR. The cell keeps a reference to the slot it last
 * displayed.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace SelviNia.WFC.Test.Hexagons
{
    public class HexCell : MonoBehaviour
    {
        [SerializeField] public Vector2Int coordinates;

        [SerializeField] private MeshFilter hexMeshFilter;
        [SerializeField] private RectTransform uiRect;
        [SerializeField] private TextMeshProUGUI text;
        [SerializeField] private Slot slot;

        public void SetCoordinates(Vector2Int coords)
        {
            coordinates = coords;
        }

        public void SetInfos(BiomeInfos biomeInfos, Slot slot)
        {
            this.slot = slot;
            List<Module> possibleModules = slot.GetPossibleModulesList();
            if (possibleModules.Count == 1)
            {
                // Every biome that can be shown needs an entry in BiomeInfos, since the returned
                // info is read without a null check.
                BiomeInfo biomeInfo = biomeInfos.GetBiomeInfo(possibleModules[0].biome);
                SetColor(biomeInfo.color);
            }
            else if (possibleModules.Count > 1)
            {
                SetColor(Color.black);
                // The text holds one biome name per line, and Trim drops the final newline, so
                // candidates A and B show as two lines with nothing after B.
                string text = "";
                foreach (Module module in possibleModules)
                {
                    text += module.biome.ToString() + "\n";
                }
                this.text.text = text.Trim();
            }
            else
            {
                Debug.LogWarningFormat("INVALID HEXAGON {0}", slot.GetCoordinates());
                SetColor(Color.red);
                this.text.text = "ERROR";
            }
            hexMeshFilter.gameObject.SetActive(possibleModules.Count <= 1);
            uiRect.gameObject.SetActive(possibleModules.Count != 1);
        }

        public void SetColor(Color color)
        {
            // Reading MeshFilter.mesh gives this cell its own mesh instance, so tinting one hex
            // leaves the other cells unchanged. The colour array needs one entry per vertex.
            Mesh mesh = hexMeshFilter.mesh;
            Vector3[] vertices = mesh.vertices;
            Color[] colors = new Color[vertices.Length];

            for (int i = 0; i < vertices.Length; i++)
            {
                colors[i] = color;
            }

            mesh.colors = colors;
        }
    }
}
