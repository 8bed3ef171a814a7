/*
 * Stand-in for UnityEngine.UI (Text, Toggle) and TextMeshPro (TMPro): components that hold their
 * text and settings so they can be read back. A TextMeshPro takes a MeshRenderer as in Unity, and
 * the UI components give their object a RectTransform.
 */
using System;

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        internal override bool NeedsRect { get { return true; } }
        public string text { get; set; } = "";
    }

    public class Toggle : MonoBehaviour
    {
        private bool value;
        internal override bool NeedsRect { get { return true; } }
        public bool interactable { get; set; } = true;
        /// <summary>
        /// Raised when isOn is set to a new value, as Unity's onValueChanged is.
        /// </summary>
        public event Action<bool> onValueChanged;
        public bool isOn
        {
            get { return value; }
            set { if (this.value == value) return; this.value = value; onValueChanged?.Invoke(value); }
        }
        public void SetIsOnWithoutNotify(bool value) { this.value = value; }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, Right = 516 }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public sealed class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; } = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public abstract class TMP_Text : MonoBehaviour
    {
        internal override bool NeedsRect { get { return true; } }
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public bool richText { get; set; } = true;
        public float fontSize { get; set; } = 36;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public FontStyles fontStyle { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public sealed class TextMeshPro : TMP_Text
    {
        internal override void Added() { if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>(); base.Added(); }
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}
