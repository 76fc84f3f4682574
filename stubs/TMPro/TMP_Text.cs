// Stand-in for TextMesh Pro's text components (TMPro): TMP_Text and TextMeshProUGUI hold their text, colour and font size; no glyphs are laid out.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected float m_fontSize = 36f;

        public virtual string text
        {
            get => m_text;
            set => m_text = value;
        }

        public float fontSize
        {
            get => m_fontSize;
            set => m_fontSize = value;
        }

        public float alpha
        {
            get => color.a;
            set
            {
                var c = color;
                c.a = value;
                color = c;
            }
        }

        /// <summary>No font is loaded in the stand-in, so text measures zero.</summary>
        public virtual float preferredWidth => 0f;

        public virtual float preferredHeight => 0f;

        public Vector2 GetPreferredValues()
        {
            return new Vector2(preferredWidth, preferredHeight);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
