// Stand-in for TextMeshPro: TMP_Text and TextMeshProUGUI (a text, its font, size, colour and alignment),
// TMP_InputField, TMP_FontAsset and TMP_Settings' default font. No glyphs are laid out: the preferred
// size of a text is measured with plain character metrics.
using System;
using System.Text.RegularExpressions;
using StandIn;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public TMP_FontAsset(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>TextMeshPro's settings asset; its default font is the one a loaded settings object names.</summary>
    public class TMP_Settings : ScriptableObject
    {
        internal TMP_FontAsset m_defaultFontAsset;

        public TMP_Settings(IntPtr pointer) : base(pointer) { }

        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                foreach (UnityEngine.Object o in Engine.Objects(typeof(TMP_Settings))) return ((TMP_Settings)o).m_defaultFontAsset;
                return null;
            }
        }
    }

    public class TMP_Text : MaskableGraphic
    {
        /// <summary>The stand-in's character metrics, in ems: every character's advance and the line spacing.</summary>
        private const float Advance = 0.5f, LineHeight = 1.2f;
        private static readonly Regex Tag = new Regex("<[^<>]*>");

        public TMP_Text(IntPtr pointer) : base(pointer) { }

        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        /// <summary>
        /// The size the text needs, wrapped at word breaks to the width (no wrapping when it is 0 or less):
        /// the widest line and the lines' total height. Rich-text tags take no room.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float em = fontSize, widest = 0f;
            int lines = 0;
            foreach (string paragraph in Tag.Replace(text ?? "", "").Split('\n'))
            {
                float line = 0f;
                lines++;
                foreach (string word in paragraph.Split(' '))
                {
                    float w = word.Length * Advance * em, gap = line > 0f ? Advance * em : 0f;
                    if (width > 0f && line > 0f && line + gap + w > width)
                    {
                        widest = Math.Max(widest, line);
                        lines++;
                        line = w;
                    }
                    else line += gap + w;
                }
                widest = Math.Max(widest, line);
            }
            return new Vector2(widest, lines * LineHeight * em);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public TextMeshProUGUI(IntPtr pointer) : base(pointer) { }
    }

    public class TMP_InputField : Selectable
    {
        public TMP_InputField(IntPtr pointer) : base(pointer) { }
        public string text { get; set; } = "";
    }
}
