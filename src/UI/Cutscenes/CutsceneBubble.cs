/*
 * Holds references to the parts of one speech bubble: a fade group, the text, its localized string
 * source, four tail objects, layout fitters, a typewriter, and a text padding that defaults to 70.
 * It has no logic of its own, and CutsceneEditor deactivates every bubble under it on Awake.
 */
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using TMPro;
using Febucci.UI;

namespace UI.Cutscenes {
    public class CutsceneBubble : MonoBehaviour {
        public CanvasGroup canvasGroup;
        public TMP_Text text;
        public RectTransform rectTransform;
        public LocalizeStringEvent localizeStringEvent;
        public GameObject bottomLeftTail, bottomRightTail, topLeftTail, topRightTail;
        public ContentSizeFitter mainFitter, textFitter;
        public LayoutElement textLayoutElement;
        public RectTransform textRectTransform;
        public TypewriterByCharacter typewriter;
        public LayoutGroup mainLayoutGroup;
        public float textPadding = 70;
    }
}
