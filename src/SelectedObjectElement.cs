/*
 * Provides one row of the selection panel for a group of selected objects that share an id,
 * showing its icon and count. Its three buttons, and a right click on the row, each queue a
 * deselect action for that id on UIInputHandler.PlayerActionContainer. Init binds the row and
 * shows it; Hide unbinds and hides it.
 */
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using TMPro;
using UI.HelpersStorage;
using UI.New;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class SelectedObjectElement : MonoBehaviour, IPointerClickHandler
{
    [SerializeField] private Image icon;
    [SerializeField] private TMP_Text count;
    [SerializeField] private Button unselectOne;
    [SerializeField] private Button unselectAll;
    [SerializeField] private Button selectOnlyThis;

    /// <summary>
    /// Stored so that a right click on the row issues the same deselect-all action as the button.
    /// </summary>
    private UnityAction _deselectAction;

    public void Init(Sprite iconSprite, int objectsCount, int id)
    {
        // Cleared first so that reusing the row for another id leaves no handlers bound to the old
        // id.
        unselectOne.onClick.RemoveAllListeners();
        unselectAll.onClick.RemoveAllListeners();
        selectOnlyThis.onClick.RemoveAllListeners();

        icon.sprite = iconSprite;
        count.text = objectsCount.ToString();

        unselectOne.onClick.AddListener(() =>
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.DeselectOneWithId, id)));

        _deselectAction = () =>
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.DeselectAllWithId, id));
        unselectAll.onClick.AddListener(_deselectAction);

        selectOnlyThis.onClick.AddListener(() =>
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.DeselectAllButId, id)));

        gameObject.SetActive(true);
        // The content rebuild runs one frame after the row is activated with its new icon and
        // count.
        UIUpdater.CreateDelayedTaskForFrames(() =>
        {
            ContentRebuilder.RebuildContent(transform);
        }, 1);
    }

    public void Hide()
    {
        unselectOne.onClick.RemoveAllListeners();
        unselectAll.onClick.RemoveAllListeners();
        selectOnlyThis.onClick.RemoveAllListeners();

        if (gameObject.activeSelf)
        {
            gameObject.SetActive(false);
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Only a right click deselects; other buttons are ignored.
        if (eventData.button == PointerEventData.InputButton.Right)
        {
            _deselectAction?.Invoke();
        }
    }
}
