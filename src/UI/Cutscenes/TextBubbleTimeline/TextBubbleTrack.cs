/*
 * Declares a Timeline track that binds a GameObject, holds TextBubbleClip clips and builds a
 * TextBubbleMixerBehaviour mixer with one input per clip.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace UI.Cutscenes.TextBubbleTimeline {
    [TrackColor(1f, 1f, 0f)]
    [TrackClipType(typeof(TextBubbleClip))]
    [TrackBindingType(typeof(GameObject))]
    public class TextBubbleTrack : TrackAsset {
        public override UnityEngine.Playables.Playable CreateTrackMixer(UnityEngine.Playables.PlayableGraph graph, GameObject go, int inputCount) {
            return ScriptPlayable<TextBubbleMixerBehaviour>.Create (graph, inputCount);
        }
    }
}
