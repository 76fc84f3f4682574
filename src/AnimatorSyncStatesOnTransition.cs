/*
 * Each frame on layer 0, detects a listed From-to-To transition in progress and, once per
 * occurrence, restarts the From state and starts the To state at a matched time.
 */
using System.Collections.Generic;
using UnityEngine;

public class AnimatorSyncStatesOnTransition : MonoBehaviour
{
    [System.Serializable]
    public struct Transition
    {
        public string FromStateName;
        public string ToStateName;
        public bool ReverseSync;
    }


    public Animator Animator;
    public List<Transition> Transitions = new List<Transition>();

    private Transition _lastTransition;
    private float _lastNormalizedTime;
    

    private void LateUpdate()
    {
        if (Animator == null)
        {
            return;
        }
        
        AnimatorStateInfo currentState = Animator.GetCurrentAnimatorStateInfo(0);
        AnimatorStateInfo nextState = Animator.GetNextAnimatorStateInfo(0);
        
        foreach (var transition in Transitions)
        {
            if (currentState.IsName(transition.FromStateName) && nextState.IsName(transition.ToStateName))
            {
                if (!transition.Equals(_lastTransition))
                {
                    _lastTransition = transition;
                    
                    // Seconds into the current loop: length 2 s at normalizedTime 1.25 gives 0.5
                    // s.
                    float time = currentState.length * (currentState.normalizedTime % 1);
                    if (transition.ReverseSync)
                    {
                        float delta = Mathf.Max(0, nextState.length - currentState.length);
                        // Mirrors from the end: next 3 s, current 2 s and time 0.5 give delta 1,
                        // then 3 − 1 − 0.5 = 1.5 s.
                        time = Mathf.Max(0, nextState.length - delta - time);
                    }
                    Animator.Play($"{Animator.GetLayerName(0)}.{transition.FromStateName}", 0, 0);
                    Animator.PlayInFixedTime($"{Animator.GetLayerName(0)}.{transition.ToStateName}", 0, time);
                }
                return;
            }
        }

        // Reset when nothing listed matches, so a later occurrence is synced again; a match
        // returns early and keeps it.
        _lastTransition = default;
    }
}
