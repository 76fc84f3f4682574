/*
 * Drives the sibling Animator's flashing bool, writing it only when the requested state differs
 * from the current one.
 */
using UnityEngine;

public class ProgressSliderAnimator : MonoBehaviour
{
    private static readonly int Flashing = Animator.StringToHash("flashing");
    
    private Animator _animator;

    private void Awake()
    {
        _animator = GetComponent<Animator>();
    }

    public void SetFlashing(bool state)
    {
        if (_animator.GetBool(Flashing) == state)
            return;
        _animator.SetBool(Flashing, state);
    }
}
