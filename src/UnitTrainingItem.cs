/*
 * Shows one queued unit-training entry and cancels it with the right mouse button: a click cancels
 * once, and holding registers the item with UIUpdater so OnUiUpdate repeats the cancel. Cancel
 * adds a CancelTrainUnit action carrying the item's index to a shared action container.
 */
using DefaultNamespace;
using Systems.InputSystems.PlayerActionGroups;
using UI.InterfacesStorage;
using UI.New;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UnitTrainingItem : MonoBehaviour, IPointerClickHandler, IUIUpdateHandler, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
{
    [SerializeField]
    private Image _icon;

    private int _index;
    private Components.RawComponents.UnitTrainingProcess _processData;

    /// <summary>
    /// Repeat interval after the first repeat; _perHoldTime is the wait before it, so a hold
    /// cancels at about 0.2 s and then every 0.05 s.
    /// </summary>
    private static float _holdTime = 0.05f;
    private static float _perHoldTime = 0.2f;
    /// <summary>
    /// The frame check needs a gap above 1, so there is at most one repeat every two frames.
    /// </summary>
    private static float _minimumFramesDelta = 1;

    private float _holdTimer;
    private int _holdFrame;

    public void Init(Sprite iconSprite, int index)
    {
        _icon.sprite = iconSprite;
        _index = index;
        gameObject.SetActive(true);
    }

    public void Cancel()
    {
        Systems.GameStateSystems.UIInputHandler.PlayerActionContainer.Add(new Systems.InputSystems.PlayerActionGroups.PlayerActionCallback(Systems.InputSystems.PlayerActionGroups.PlayerActionType.CancelTrainUnit, _index));
    }

    public void Hide()
    {
        gameObject.SetActive(false);
        UIUpdater.RemoveElementFromUpdate(this);
    }
    
    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Right)
        {
            Cancel();
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Right)
        {
            return;
        }

        _holdTimer = _perHoldTime;
        _holdFrame = Time.frameCount;
        UIUpdater.AddElementToUpdate(this);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        _holdTimer = _holdTime;
        _holdFrame = -1;
        UIUpdater.RemoveElementFromUpdate(this);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Ignores moves onto child objects; only leaving the item entirely stops the hold.
        if (!eventData.fullyExited)
        {
            return;
        }
        _holdTimer = _holdTime;
        _holdFrame = -1;
        UIUpdater.RemoveElementFromUpdate(this);
    }

    public void OnUiUpdate()
    {
        // Unscaled time keeps repeats running when the time scale is changed or zero.
        _holdTimer -= Time.unscaledDeltaTime;
        if (_holdTimer <= 0 && _holdFrame >= 0 && Time.frameCount - _holdFrame > _minimumFramesDelta)
        {
            _holdTimer = _holdTime;
            _holdFrame = Time.frameCount;
            Cancel();
        }
    }
}
