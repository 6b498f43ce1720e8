// Stand-in for TextMeshPro (com.unity.textmeshpro): text graphics with size, margins and wrapping, and its
// input field. Nothing is drawn; the preferred width grows with the text.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public float fontSize = 36f;
        public Vector4 margin;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;

        /// <summary>Half the font size per visible character; rich-text tags take no room.</summary>
        public Vector2 GetPreferredValues(string value)
            => new Vector2(Regex.Replace(value ?? "", "<[^>]*>", "").Length * fontSize * 0.5f, fontSize * 1.2f);
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public bool isFocused;
        public string text = "";
    }
}
