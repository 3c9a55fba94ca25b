/*
 * Stand-in for the engine's TextMesh Pro text components as plain data.
 */
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, Left, Center, Right }
    public enum TextWrappingModes { NoWrap, Normal }

    public sealed class TMP_FontAsset : Object { }

    public class TMP_Text : MonoBehaviour
    {
        /// <summary>
        /// Setting text only stores the string here; TextMesh Pro also marks the text so its mesh
        /// is regenerated.
        /// </summary>
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public bool raycastTarget = true;
        public bool richText = true;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
