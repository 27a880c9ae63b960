// A plain stand-in for the TextMeshPro label that HexCell fills; it is not TextMeshPro.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text = "";
    }
}
