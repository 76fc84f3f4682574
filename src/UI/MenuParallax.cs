/*
 * Plays a list of MenuAnimationContainer tweens forward or back as one DOTween Sequence and
 * reports completion through an optional callback. Init must run first so that each container
 * records its start position. _inForwardState remembers which end was requested last, and
 * InProcess marks a running sequence. Each Animate call first kills the previous sequence, jumping
 * it to its end, and then either builds a new sequence or just invokes the callback.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace UI
{
    public class MenuParallax : MonoBehaviour
    {
        public bool InProcess { get; private set; }
        [SerializeField]
        private List<MenuAnimationContainer> _animations = new List<MenuAnimationContainer>();

        private System.Action _onForwardComplete;
        private System.Action _onBackComplete;
        private Sequence _sequence;
        private bool _inForwardState;

        public void Init()
        {
            for (int i = 0; i < _animations.Count; i++)
            {
                MenuAnimationContainer animation = _animations[i];

                if (i == 0)
                {
                    animation.Init();
                    continue;
                }

                animation.Init();
            }
        }
        
        public void AnimateForward(System.Action callback = null)
        {
            _onForwardComplete = null;
            _onBackComplete = null;
            // Killing with complete=true jumps the old tweens to their end. Its OnComplete
            // callback also fires, but both callback fields are cleared first, so it invokes no
            // callback.
            _sequence?.Kill(true);
            _onForwardComplete = callback;
            _sequence = DOTween.Sequence();

            // Already sent forward: no tweens are added. The callback runs at once only if no
            // sequence is marked as in process.
            if (_inForwardState)
            {
                if (!InProcess)
                    _onForwardComplete?.Invoke();
                
                return;
            }

            InProcess = true;
            
            for (int i = 0; i < _animations.Count; i++)
            {
                _animations[i].StartForwardAnimation(_sequence);
            }

            _sequence.OnComplete(() =>
            {
                _onForwardComplete?.Invoke();
                InProcess = false;
            });

            // Set when the animation starts, not when it finishes, so a second forward call during
            // playback adds no tweens.
            _inForwardState = true;
        }
        
        public void AnimateBack(System.Action callback = null)
        {
            _onForwardComplete = null;
            _onBackComplete = null;
            _sequence?.Kill(true);
            _onBackComplete = callback;
            _sequence = DOTween.Sequence();

            // Already at the start and idle: no animation runs, and the callback fires right away.
            if (!_inForwardState && !InProcess)
            {
                _onBackComplete?.Invoke();
                return;
            }

            InProcess = true;
            
            for (int i = 0; i < _animations.Count; i++)
            {
                _animations[i].StartBackAnimation(_sequence);
            }
            
            _sequence.OnComplete(() =>
            {
                _onBackComplete?.Invoke();
                InProcess = false;
            });
            
            _inForwardState = false;
        }

        public void SetDefault()
        {
            _onForwardComplete = null;
            _onBackComplete = null;
            InProcess = false;
            // Killed without completing, so OnComplete and its callbacks never run. The containers
            // then snap each element back to its start position and white.
            _sequence?.Kill();

            for (int i = 0; i < _animations.Count; i++)
            {
                _animations[i].SetDefault();
            }

            _inForwardState = false;
        }
    }
}
