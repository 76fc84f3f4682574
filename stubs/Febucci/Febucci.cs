// Stand-in for the Febucci Text Animator typewriter (Febucci.UI, .Core, .Core.Parsing): holds the text's character count and the typewriter's settings; no letters are animated.
using System.Collections.Generic;
using System.Globalization;
using Febucci.UI.Core.Parsing;
using TMPro;
using UnityEngine;

namespace Febucci.UI
{
    /// <summary>Reads the text of the TMP_Text on its GameObject; no tags are parsed, so there are no actions.</summary>
    public class TextAnimator : MonoBehaviour
    {
        private readonly List<ActionMarker> _actions = new List<ActionMarker>();

        public int CharactersCount
        {
            get
            {
                var text = GetComponent<TMP_Text>();
                return text != null && text.text != null ? text.text.Length : 0;
            }
        }

        public List<ActionMarker> Actions => _actions;
    }

    /// <summary>Shows text letter by letter at a fixed wait per character; the stand-in only holds the state.</summary>
    public class TypewriterByCharacter : MonoBehaviour
    {
        public float waitForNormalChars = 0.03f;

        private TextAnimator _textAnimator;

        public TextAnimator TextAnimator
        {
            get
            {
                if (_textAnimator == null)
                {
                    _textAnimator = GetComponent<TextAnimator>();
                    if (_textAnimator == null)
                    {
                        _textAnimator = gameObject.AddComponent<TextAnimator>();
                    }
                }

                return _textAnimator;
            }
        }

        public void ShowAtTime(float time, float speedMultiplier)
        {
        }

        public void StopShowingText()
        {
        }
    }
}

namespace Febucci.UI.Core
{
    public static class FormatUtils
    {
        /// <summary>Parses an invariant-culture float; on failure the fallback is returned and false.</summary>
        public static bool TryGetFloat(string value, float defaultValue, out float result)
        {
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return true;
            }

            result = defaultValue;
            return false;
        }
    }
}

namespace Febucci.UI.Core.Parsing
{
    /// <summary>An action tag in the text, such as a wait, with its parameters.</summary>
    public struct ActionMarker
    {
        public string name;
        public string[] parameters;
    }
}
