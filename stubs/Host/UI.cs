// Stand-in for Unity UI (UnityEngine.UI) and TextMeshPro (TMPro): components that hold the values the
// code sets. No layout, text measuring or drawing is computed. Not the real libraries.
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public enum Type { Simple }

        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
        public bool useGraphicAlpha;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minWidth, minHeight, preferredWidth, preferredHeight, flexibleWidth, flexibleHeight;
    }

    public class HorizontalOrVerticalLayoutGroup : MonoBehaviour
    {
        public TextAnchor childAlignment;
        public bool childControlWidth, childControlHeight, childForceExpandWidth, childForceExpandHeight;
        public float spacing;
        public RectOffset padding;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize }

        public FitMode horizontalFit, verticalFit;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing here, while Unity UI recalculates the layout under the root at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace TMPro
{
    public enum FontStyles { Normal, Bold }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow }
    public enum TextAlignmentOptions { MidlineLeft }

    public class TMP_FontAsset : Object { }

    public class TextMeshProUGUI : Graphic
    {
        public string text;
        public TMP_FontAsset font;
        /// <summary>
        /// The preferredHeight field stays 0 unless set, while TextMeshPro computes it from the
        /// text and font.
        /// </summary>
        public float fontSize, characterSpacing, preferredHeight;
        public FontStyles fontStyle;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public TextAlignmentOptions alignment;
        public bool enableAutoSizing;

        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing) { }
    }

    public class TMP_InputField : MonoBehaviour
    {
        public string text = "";
    }
}
