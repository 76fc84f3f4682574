/*
 * Defines an asset, creatable from the editor's create menu, that stores an array of text bubble
 * clip settings to reuse as presets.
 */
using UI.Cutscenes.TextBubbleTimeline;
using UnityEngine;

namespace UI.Cutscenes {
    [CreateAssetMenu(
        fileName = "CutsceneBubbleTrackClipPresets",
        menuName = "CutsceneBubbleTrackClipPresets",
        order = 0
    )]
    public class CutsceneBubbleTrackClipPresets : ScriptableObject {
        public TextBubbleBehaviourData[] presets;
    }
}
