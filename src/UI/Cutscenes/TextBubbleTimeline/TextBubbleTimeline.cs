/*
 * Defines a timeline clip for text bubbles and the settings it carries. When the graph is built,
 * each clip copies its settings struct into a new behaviour. The struct computes the tweened
 * anchored position, size and rotation for a given time in the clip, scaled or blended by a
 * weight. The settings also hold toggles for alpha, text and transform control, alpha fade curves,
 * localized text, and text display timings.
 */
using System;
using System.ComponentModel;
using Febucci.UI;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;

using Object = UnityEngine.Object;
using Timeline.Samples;

namespace UI.Cutscenes.TextBubbleTimeline {
    [DisplayName("Text Bubble Clip")]
    [Serializable]
    public class TextBubbleClip : PlayableAsset, ITimelineClipAsset, IPropertyPreview {
        public string clipName = "BubbleClip";
        public TextBubbleBehaviourData clipData;

        public ClipCaps clipCaps {
            get { return ClipCaps.Blending; }
        }

        /// <summary>
        /// The struct is copied by value into the behaviour, so edits made to the clip afterwards
        /// reach playback only when the graph is rebuilt.
        /// </summary>
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner) {
            var playable = ScriptPlayable<TextBubbleBehaviour>.Create(graph);
            var behaviour = playable.GetBehaviour();
            behaviour.data = clipData;

            return playable;
        }

        /// <summary>
        /// Registers local position and rotation with the property collector so timeline preview
        /// can restore the Transform after previewing.
        /// </summary>
        public void GatherProperties(PlayableDirector director, IPropertyCollector driver) {
            driver.AddFromName<Transform>("m_LocalPosition.x");
            driver.AddFromName<Transform>("m_LocalPosition.y");
            driver.AddFromName<Transform>("m_LocalPosition.z");

            driver.AddFromName<Transform>("m_LocalRotation.x");
            driver.AddFromName<Transform>("m_LocalRotation.y");
            driver.AddFromName<Transform>("m_LocalRotation.z");
            driver.AddFromName<Transform>("m_LocalRotation.w");
        }
    }

    public class TextBubbleBehaviour : PlayableBehaviour {
        public TextBubbleBehaviourData data;
    }

    [Serializable]
    public struct TextBubbleBehaviourData {
        [Attributes.BetterEnum(typeof(TextBubbleTailsType))]
        public TextBubbleTailsType tailsType;

        public bool controlAlpha;
        public float alphaShowDuration;
        public AnimationCurve alphaShowCurve;
        public float alphaHideDuration;
        public AnimationCurve alphaHideCurve;

        public bool controlText;
        public LocalizedString localizeString;

        public bool controlTransform;
        public bool startPositionRelativelyToEnd;

        public TweenTransformData tweenTransformDataStart, tweenTransformDataEnd;

        public float tweenDuration;
        public AnimationCurve tweenCurve;

        public bool autoSize;

        public float textShowTime;
        public float textShowedTime;

        public bool calculateBubbleSpeed;

        /// <summary>
        /// A shared linear 0-to-1 curve used when tweenCurve is unset.
        /// </summary>
        private static AnimationCurve _defaultCurve = AnimationCurve.Linear(0, 0, 1f, 1f);

        public (Vector2 anchoredPosition, Vector2 sizeDelta, Quaternion rotation) GetTweenResult(float currentTime,
            Quaternion rotation, float weight) {
            // A zero duration jumps straight to the end state; otherwise progress is elapsed time
            // over duration, clamped to 0..1, so time 0.5 with duration 2 gives 0.25.
            float tweenTime = tweenDuration == 0 ? 1 : currentTime / tweenDuration;
            tweenTime = Mathf.Clamp(tweenTime, 0, 1);
            float evaluation = (tweenCurve ?? _defaultCurve).Evaluate(tweenTime);

            // With startPositionRelativelyToEnd the start offset is added to the end position, so
            // end (100,0) and start (0,-50) tween from (100,-50) to (100,0); the result is then
            // multiplied by weight.
            Vector3 position = Vector3.Lerp(
                                   startPositionRelativelyToEnd
                                       ? tweenTransformDataEnd.AnchoredPosition + tweenTransformDataStart.AnchoredPosition
                                       : tweenTransformDataStart.AnchoredPosition,
                                   tweenTransformDataEnd.AnchoredPosition,
                                   evaluation
                               )
                               * weight;
            // Size is multiplied by weight as well, so a clip at weight 0.5 contributes half its
            // size.
            Vector2 sizeDelta = Vector2.Lerp(tweenTransformDataStart.SizeDelta, tweenTransformDataEnd.SizeDelta,
                evaluation)
                                * weight;

            var rot = Quaternion.Lerp(
                Quaternion.Euler(tweenTransformDataStart.Rotation),
                Quaternion.Euler(tweenTransformDataEnd.Rotation),
                evaluation);
            
            // Rotation is not multiplied by weight; instead, the normalized lerped rotation is
            // passed with the caller's rotation and the weight to QuaternionUtils.Blend.
            var nlerp = QuaternionUtils.Blend(
                rotation, 
                QuaternionUtils.NormalizeSafe(rot), 
                weight);

            return (position, sizeDelta, nlerp);
        }
    }
}
