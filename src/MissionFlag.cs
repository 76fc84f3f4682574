/*
 * Puts a campaign mission flag into its active, done or disabled look by firing Animator triggers,
 * moving its rays and rewiring its button click. Init must run first, because the state methods
 * use the button and map it stores.
 */
using Audio;
using ScriptableObjectDefinitions;
using UnityEngine;
using UnityEngine.UI;

public class MissionFlag : MonoBehaviour
{
    public Animator Animator;
    public RectTransform raysTransform;
    public Vector2 raysTransformDefaultPosition;
    public Vector2 raysTransformDisablePosition;
    
    private static readonly int State = Animator.StringToHash("state");
    private Button _button;
    private CampaignMap _map;
    public int missionId;

    public void Init(CampaignMap map)
    {
        _button = GetComponent<Button>();
        _map = map;
    }

    public void SetActiveState(bool playSound = false)
    {
        gameObject.SetActive(true);
        // Listeners are cleared on every state change, so only the current state's click action
        // remains.
        _button.onClick.RemoveAllListeners();
        // Active and done flags open this mission's details.
        _button.onClick.AddListener(() => _map.OpenMissionDetails(missionId));
        Animator.SetTrigger("Active");
        raysTransform.anchoredPosition = raysTransformDefaultPosition;

        if (playSound)
        {
            AudioManager.PlayEventSound(_map.flagSound);
        }
    }
    
    public void SetDoneState()
    {
        gameObject.SetActive(true);
        _button.onClick.RemoveAllListeners();
        _button.onClick.AddListener(() => _map.OpenMissionDetails(missionId));
        Animator.SetTrigger("Done");
        raysTransform.anchoredPosition = raysTransformDefaultPosition;
    }

    public void SetDisabledState(UnityEngine.Events.UnityAction callback = null)
    {
        gameObject.SetActive(true);
        _button.onClick.RemoveAllListeners();
        // A disabled flag without a callback has no click action.
        if (callback != null)
        {
            _button.onClick.AddListener(callback);
        }
        Animator.SetTrigger("Disable");
        raysTransform.anchoredPosition = raysTransformDisablePosition;
    }

    /// <summary>
    /// Unlike the other states, this leaves the object's activity and the button listeners
    /// unchanged.
    /// </summary>
    public void SetDisabledLongState()
    {
        Animator.SetTrigger("DisableLong");
        raysTransform.anchoredPosition = raysTransformDisablePosition;
    }
}
