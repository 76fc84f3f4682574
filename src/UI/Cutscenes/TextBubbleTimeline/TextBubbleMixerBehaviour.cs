/*
 * Blends the text-bubble clips of a Timeline track onto the bound bubble object each frame. For
 * every clip with positive weight, it shows the bubble, drives its alpha from show and hide
 * curves, and plays the typewriter text at a time and speed derived from the clip's length. It
 * also swaps the localized string, adds the clip's transform tween to a running result, and picks
 * the tail objects and pivot. After all inputs, it blends the result with the rest pose captured
 * on the first frame, sets the layout fitters for auto-sizing, and hides the bubble when no clip
 * has weight.
 */
using System;
using System.Linq;
using DG.Tweening;
using Febucci.UI;
using Febucci.UI.Core;
using Febucci.UI.Core.Parsing;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;
using UnityEngine.Localization;
using Timeline.Samples;

namespace UI.Cutscenes.TextBubbleTimeline {
    public class TextBubbleMixerBehaviour : PlayableBehaviour {
        /// <summary>
        /// Rest pose of the bubble's rect. It is captured on the first frame that has a binding and
        /// fills the weight that the transform clips leave unclaimed.
        /// </summary>
        Vector2 m_InitialAnchoredPosition;
        Vector2 m_InitialSiseDelta;
        Quaternion m_InitialRotation;
        bool m_ShouldInitializeTransform = true;
        bool _inPlay;

        public override void ProcessFrame(Playable playable, FrameData info, object playerData) {
            GameObject trackBinding = playerData as GameObject;

            // Nothing is driven until the track has a GameObject binding.
            if (trackBinding == null) {
                return;
            }

            var bubble = trackBinding.GetComponent<CutsceneBubble>();
            
            // Captured only once per mixer, so later moves made by clips never become the new rest
            // pose.
            if (m_ShouldInitializeTransform) {
                m_InitialAnchoredPosition = bubble.rectTransform.anchoredPosition;
                m_InitialRotation = bubble.rectTransform.rotation;
                m_InitialSiseDelta = bubble.rectTransform.sizeDelta;
                m_ShouldInitializeTransform = false;
            }


            var anchoredPosition = Vector2.zero;
            var finalRotation = QuaternionUtils.zero;
            var sizeDelta = Vector2.zero;
            // Sum of the weights of clips that drive the transform; clips without controlTransform
            // add nothing to it.
            var totalWeight = 0f;

            var inputCount = playable.GetInputCount();
            var shouldChangeTransform = false;
            var shouldAutoSizeText = false;
            var shouldUpdatePosition = false;
            var shouldShowBubble = false;

            for (var i = 0; i < inputCount; i++) {
                var inputWeight = playable.GetInputWeight(i);
                // Clips with zero weight are skipped entirely, so the bubble is shown only while
                // some clip weighs more than zero.
                if (inputWeight <= 0f) continue;

                trackBinding.SetActive(true);
                shouldShowBubble = true;

                var inputPlayable = (ScriptPlayable<TextBubbleBehaviour>) playable.GetInput(i);
                var inputTime = (float) inputPlayable.GetTime();
                var duration = (float)inputPlayable.GetDuration();
                // Seconds left in the clip: a duration of 4 at local time 3.5 leaves 0.5.
                var inputDuration = duration - inputTime;;
                
                var behaviour = inputPlayable.GetBehaviour();

                if (behaviour.data.controlAlpha) {
                    var alpha = 1f;
                    // During the first alphaShowDuration seconds, the show curve gets progress
                    // from 0 to 1. In the last alphaHideDuration seconds, the hide curve gets the
                    // remaining time over the hide length, which falls from 1 to 0; with a
                    // duration of 4, a hide length of 1 and time 3.5, it is evaluated at 0.5.
                    // Where both windows overlap, the hide value wins, and outside them alpha is
                    // 1.
                    var AlphaShowing = inputTime < behaviour.data.alphaShowDuration;
                    var AlphaHiding = inputTime > duration - behaviour.data.alphaHideDuration;
                    if (AlphaShowing) alpha = behaviour.data.alphaShowCurve.Evaluate(inputTime / behaviour.data.alphaShowDuration);
                    if (AlphaHiding) alpha = behaviour.data.alphaHideCurve.Evaluate(inputDuration / behaviour.data.alphaHideDuration);
                    bubble.canvasGroup.alpha = alpha;
                }
                
                

                if (behaviour.data.controlText && bubble.text != null) {
                    // These steps run only while the text object is inactive: they enable the
                    // typewriter, show the text object and hide the bubble's third child.
                    if (!bubble.text.gameObject.activeSelf) {
                        bubble.typewriter.enabled = true;
                        bubble.text.gameObject.SetActive(true);
                        bubble.transform.GetChild(2).gameObject.SetActive(false);
                    }
                    
                    // Before textShowTime, the typewriter stops showing text, and textTime starts
                    // at zero once that time is reached.
                    if (inputTime >= behaviour.data.textShowTime) {
                        var reworkedTextShowedTime = duration - behaviour.data.textShowedTime - behaviour.data.textShowTime;
                        var totalNormalCharactersTime = GetNormalCharactersTime(bubble.typewriter, bubble.typewriter.TextAnimator.CharactersCount + 1, reworkedTextShowedTime);
                        var pausesTime = GetPausesTime(bubble.typewriter);
                        // The time the typewriter must fill is the duration minus the textShowTime
                        // lead-in, the textShowedTime hold and the summed waitfor pauses. The
                        // multiplier divides that by the normal-speed time for one more character
                        // than the count. Example: a duration of 10, a lead-in of 1, a hold of 2
                        // and pauses of 1 leave 6 seconds, while 29 characters at 0.1 take 30 ×
                        // 0.1 = 3 seconds, giving a multiplier of 2. With calculateBubbleSpeed
                        // off, the multiplier stays 1.
                        var speedControledTime = duration - behaviour.data.textShowTime - behaviour.data.textShowedTime - pausesTime;
                        var textTime = inputTime - behaviour.data.textShowTime;
                        var speedMultiplier = behaviour.data.calculateBubbleSpeed ? (speedControledTime / totalNormalCharactersTime) : 1f;
                    
                        bubble.typewriter.ShowAtTime(textTime, speedMultiplier);
                    } else {                                                     
                        bubble.typewriter.StopShowingText();
                    }

                    var localizeString = behaviour.data.localizeString;
                    // Assigns and refreshes only a different string reference, so an unchanged
                    // string is not refreshed every frame.
                    if (bubble.localizeStringEvent != null && bubble.localizeStringEvent.StringReference != localizeString) {
                        bubble.localizeStringEvent.StringReference = localizeString;
                        bubble.localizeStringEvent.RefreshString();
                    }
                }

                if (behaviour.data.controlTransform) {
                    var transformData = behaviour.data;
                    if (transformData.autoSize) {
                        // Auto-size writes the layout group's preferred size into the clip's end
                        // size, so the tween moves the bubble toward the size its content needs.
                        transformData.tweenTransformDataEnd.SizeDelta = new Vector2(bubble.mainLayoutGroup.preferredWidth, bubble.mainLayoutGroup.preferredHeight);
                    }
                    
                    totalWeight += inputWeight;
                    // finalRotation is passed in and replaced by each transform clip, so rotation
                    // chains through the clips in input order while position and size are summed.
                    var result = transformData.GetTweenResult(inputTime, finalRotation, inputWeight);
                    anchoredPosition += result.anchoredPosition;
                    sizeDelta += result.sizeDelta;
                    finalRotation = result.rotation;

                    shouldChangeTransform = true;
                    if (behaviour.data.autoSize) {
                        shouldAutoSizeText = true;
                    }

                }
                
                // Sets which tail objects show and moves the pivot to the matching corner or edge;
                // BottomLeftTail, for example, puts the pivot at (0, 0). Custom leaves the tails
                // as they are and centers the pivot. When several clips weigh in, the last one in
                // input order wins.
                switch (behaviour.data.tailsType) {
                    case TextBubbleTailsType.BottomLeftTail:
                        bubble.bottomLeftTail.SetActive(true);
                        bubble.bottomRightTail.SetActive(false);
                        bubble.topLeftTail.SetActive(false);
                        bubble.topRightTail.SetActive(false);
                        bubble.rectTransform.pivot = new Vector2(0f, 0f);
                        break;
                    
                    case TextBubbleTailsType.BottomRightTail:
                        bubble.bottomLeftTail.SetActive(false);
                        bubble.bottomRightTail.SetActive(true);
                        bubble.topLeftTail.SetActive(false);
                        bubble.topRightTail.SetActive(false);
                        bubble.rectTransform.pivot = new Vector2(1f, 0f);
                        break;
                    
                    case TextBubbleTailsType.TopLeftTail:
                        bubble.bottomLeftTail.SetActive(false);
                        bubble.bottomRightTail.SetActive(false);
                        bubble.topLeftTail.SetActive(true);
                        bubble.topRightTail.SetActive(false);
                        bubble.rectTransform.pivot = new Vector2(0f, 1f);
                        break;
                    
                    case TextBubbleTailsType.TopRightTail:
                        bubble.bottomLeftTail.SetActive(false);
                        bubble.bottomRightTail.SetActive(false);
                        bubble.topLeftTail.SetActive(false);
                        bubble.topRightTail.SetActive(true);
                        bubble.rectTransform.pivot = new Vector2(1f, 1f);
                        break;
                    
                    case TextBubbleTailsType.BottomBothTail:
                        bubble.bottomLeftTail.SetActive(true);
                        bubble.bottomRightTail.SetActive(true);
                        bubble.topLeftTail.SetActive(false);
                        bubble.topRightTail.SetActive(false);
                        bubble.rectTransform.pivot = new Vector2(0.5f, 0f);
                        break;
                    
                    case TextBubbleTailsType.TopBothTail:
                        bubble.bottomLeftTail.SetActive(false);
                        bubble.bottomRightTail.SetActive(false);
                        bubble.topLeftTail.SetActive(true);
                        bubble.topRightTail.SetActive(true);
                        bubble.rectTransform.pivot = new Vector2(0.5f, 1f);
                        break;
                    
                    case TextBubbleTailsType.AllTails:
                        bubble.bottomLeftTail.SetActive(true);
                        bubble.bottomRightTail.SetActive(true);
                        bubble.topLeftTail.SetActive(true);
                        bubble.topRightTail.SetActive(true);
                        bubble.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                        break;
                    
                    case TextBubbleTailsType.Custom:
                        bubble.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                        break;
                }

                shouldUpdatePosition = true;
            }

            if (shouldChangeTransform) {
                // Weight left over by the transform clips (1 - total) blends in the captured rest
                // pose. With a single clip at weight 0.25, the rest position contributes 75%.
                bubble.rectTransform.anchoredPosition = anchoredPosition + m_InitialAnchoredPosition * (1f - totalWeight);
                bubble.rectTransform.sizeDelta = sizeDelta + m_InitialSiseDelta * (1f - totalWeight);
                bubble.rectTransform.rotation = QuaternionUtils.Blend(finalRotation, m_InitialRotation, 1f - totalWeight);
                bubble.rectTransform.rotation.Normalize();
            }
            
            // The main fitter resizes the bubble only when auto-size is requested and no transform
            // clip set its rect this frame; the text fitter and layout follow the auto-size flag
            // alone.
            bubble.mainFitter.enabled = !shouldChangeTransform && shouldAutoSizeText;
            bubble.textFitter.enabled = shouldAutoSizeText;
            bubble.textLayoutElement.ignoreLayout = !shouldAutoSizeText;

            // Without auto-size, the text rect is centered and given the same size as the bubble.
            if (!shouldAutoSizeText) {
                bubble.textRectTransform.pivot = bubble.textRectTransform.anchorMin = bubble.textRectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                bubble.textRectTransform.sizeDelta = bubble.rectTransform.sizeDelta;
                bubble.textRectTransform.anchoredPosition = Vector2.zero;
            }

            // Forces the rect changes above to be recalculated now.
            bubble.rectTransform.ForceUpdateRectTransforms();

            // No clip had weight this frame, so the bound bubble is hidden.
            if (!shouldShowBubble) {
                trackBinding.SetActive(false);
            }

            _inPlay = shouldUpdatePosition;
        }

        /// <summary>
        /// In play mode, sums the first parameter of each waitfor action in the typewriter text,
        /// with 0 as the parse fallback; in edit mode it returns 0.
        /// </summary>
        static float GetPausesTime(TypewriterByCharacter typewriter) {
            if (!Application.isPlaying) return 0f;
            return typewriter.TextAnimator.Actions
                .Where(a => a.name == "waitfor")
                .Select(a => {
                    FormatUtils.TryGetFloat(a.parameters[0], 0f, out float result);
                    return result;
                }).Sum();
        }
        
        /// <summary>
        /// Normal-speed character time is the count times waitForNormalChars, for example 30 × 0.1
        /// = 3 seconds.
        /// </summary>
        static float GetNormalCharactersTime(TypewriterByCharacter typewriter, int charactersCount, float targetTime) {
            return charactersCount * typewriter.waitForNormalChars;
        }

        /// <summary>
        /// Ratio of normal character time to a target time, clamped to 0..15; 3 seconds over a
        /// 2-second target gives 1.5.
        /// </summary>
        static float GetSpeedMultiplier(TypewriterByCharacter typewriter, int charactersCount, float targetTime) {
            var totalNormalCharactersTime = GetNormalCharactersTime(typewriter, charactersCount, targetTime);
            return Mathf.Clamp(totalNormalCharactersTime / targetTime, 0f, 15f);
        }
    }
}
