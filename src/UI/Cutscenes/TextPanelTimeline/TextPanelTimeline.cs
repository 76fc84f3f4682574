/*
 * Adds a timeline track that drives a panel GameObject, with each clip carrying the panel's
 * settings and the track's mixer applying them every frame. For each clip with positive weight,
 * the mixer activates the panel, points its localized string at the clip's string, and sets the
 * background color, text size and text offset. It also fades the canvas group in and out at the
 * clip's edges. When no clip has weight on a frame, the panel is deactivated.
 */
using System;
using System.ComponentModel;
using Febucci.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;

using Object = UnityEngine.Object;

namespace UI.Cutscenes.TextPanelTimeline {
    [DisplayName("Text Panel Clip")]
    [Serializable]
    public class TextPanelClip : PlayableAsset, ITimelineClipAsset, IPropertyPreview {
        public string clipName = "PanelClip";
        public TextPanelBehaviourData clipData;

        public ClipCaps clipCaps {
            get { return ClipCaps.Blending; }
        }

        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner) {
            var playable = ScriptPlayable<TextPanelBehaviour>.Create(graph);
            var behaviour = playable.GetBehaviour();
            behaviour.data = clipData;

            return playable;
        }

        public void GatherProperties(PlayableDirector director, IPropertyCollector driver) {
        }
    }

    public class TextPanelBehaviour : PlayableBehaviour {
        public TextPanelBehaviourData data;
    }

    [TrackColor(1f, 1f, 0f)]
    [TrackBindingType(typeof(GameObject))]
    [TrackClipType(typeof(TextPanelClip))]
    public class TextPanelTrack : TrackAsset {
        
        /// <summary>
        /// Each timeline clip becomes one input of the mixer, and the mixer reads its weight and
        /// time per frame.
        /// </summary>
        public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount) {
            return ScriptPlayable<TextPanelMixerBehaviour>.Create(graph, inputCount);
        }
    }

    public class TextPanelMixerBehaviour : PlayableBehaviour {
        public override void ProcessFrame(Playable playable, FrameData info,
            object playerData) {
            // Returns without changes when the track has no GameObject bound.
            GameObject panel = playerData as GameObject;
            if (panel == null) {
                return;
            }

            LocalizeStringEvent stringEvent = panel.GetComponentInChildren<LocalizeStringEvent>();
            CanvasGroup canvasGroup = panel.GetComponent<CanvasGroup>();
            var totalWeight = 0f;
            var inputCount = playable.GetInputCount();
            bool showed = false;

            // Each weighted input overwrites the same panel fields, so when clips overlap, the one
            // with the highest input index decides the final values.
            for (var i = 0; i < inputCount; i++) {
                var inputWeight = playable.GetInputWeight(i);
                if (inputWeight <= 0) {
                    continue;
                }
                
                panel.SetActive(true);
                showed = true;
                
                var playableInput = playable.GetInput(i);
                float currentTime = (float)playableInput.GetTime();
                float clipDuration = (float)playableInput.GetDuration();
                float clipTimeLeft = clipDuration - currentTime;
                
                totalWeight += inputWeight;
                var svb = ((ScriptPlayable<TextPanelBehaviour>) playableInput).GetBehaviour();


                LocalizedString localizedString = svb.data.localizeString;

                // A missing LocalizeStringEvent skips the text change, and the reference is
                // replaced only when it differs from the current one.
                if (stringEvent != null && stringEvent.StringReference != localizedString) {
                    stringEvent.StringReference = localizedString;
                }

                // Color comes from an Image on the panel itself, while the text is searched among
                // its children.
                panel.GetComponent<Image>().color = svb.data.backgroundColor;

                TMP_Text text = panel.GetComponentInChildren<TMP_Text>();

                // An offset of zero leaves the font size as it is; otherwise the size becomes 100
                // plus the offset, so -20 gives 80.
                if (svb.data.textSizeOffset != 0) {
                    text.fontSize = 100 + svb.data.textSizeOffset;
                }

                text.GetComponent<RectTransform>().anchoredPosition = svb.data.textOffset;

                float epsilon = 1f;
                // Alpha ramps over the fade windows: fadeIn 0.5 at time 0.25 gives 0.5, and
                // fadeOut 1 with duration 5 at time 4.5 gives 0.5. Fade-out is applied second, so
                // it wins where the two windows overlap.
                bool inFadeIn = currentTime < svb.data.fadeInTime;
                bool inFadeOut = currentTime > clipDuration - svb.data.fadeOutTime;

                if (inFadeIn) {
                    epsilon = currentTime / svb.data.fadeInTime;
                }

                if (inFadeOut) {
                    epsilon = clipTimeLeft / svb.data.fadeOutTime;
                }

                canvasGroup.alpha = epsilon;
            }

            // Hides the panel on any frame where no clip has weight, such as between clips.
            if (!showed) {
                panel.SetActive(false);
            }
        }
    }
}
