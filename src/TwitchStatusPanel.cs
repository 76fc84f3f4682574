/*
 * Shows a status panel for raids, polls and subscriptions based on static flags that Init sets
 * before the panel wakes. Awake hides the panel when no flag is set and swaps in the enabled
 * sprite for each set flag; OnDestroy clears all three, so a later panel starts hidden unless Init
 * runs again.
 */
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using static Unity.Mathematics.math;

public class TwitchStatusPanel : MonoBehaviour
{
    private static bool3 _status;
    [SerializeField] private Image _raidContainer;
    [SerializeField] private Image _pollContainer;
    [SerializeField] private Image _subContainer;
    [SerializeField] private Sprite _enabledImage;

    private void Awake()
    {
        gameObject.SetActive(any(_status));
        
        if(_status.x) _raidContainer.sprite = _enabledImage;
        if(_status.y) _pollContainer.sprite = _enabledImage;
        if(_status.z) _subContainer.sprite = _enabledImage;
    }

    private void OnDestroy()
    {
        _status = false;
    }
    
    public static void Init(bool raids, bool polls, bool subs)
    {
        _status = new bool3(raids, polls, subs);
    }
}
