/*
 * One tower slot cell that shows an icon and turns pointer input into a click or a drag. A press
 * records the mouse and icon positions. Update turns the press into a drag once the mouse moves
 * more than _dragOffset, lifting the icon out of the cell so it draws above the others and follows
 * the clamped mouse. On release, a drag asks the parent ITowerPanel to swap cells, and a click is
 * forwarded as a left or right click with DataIndex. The icon tint follows hover and GameState's
 * towerOutIndex, and Init must run before Show or SetEmpty because both use the cached icon rect.
 */
using Audio;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using UI.InterfacesStorage;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Cursor = UnityEngine.Cursor;
using Vector2 = UnityEngine.Vector2;

namespace UI.New
{
    public class TowerPlaceElement : MonoBehaviour, IPointerUpHandler, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler, IGameStateUpdateConsumer
    {
        /// <summary>
        /// Distance, in screen pixels, that the mouse must travel from the press before it counts
        /// as a drag.
        /// </summary>
        [SerializeField] private float _dragOffset;
        [SerializeField] private Image _icon;
        [SerializeField] private RectTransform _parentRect;
        [SerializeField] private Image _frame;

        private bool _pointerDown;
        private bool _inDrag;
        private Vector2 _initialMousePosition;
        private Vector2 _initialPosition;
        public int DataIndex { get; private set; }
        
        /// <summary>
        /// Gates every pointer handler, Update and the selection check; SetEmpty clears it.
        /// </summary>
        private bool _available = true;
        private float3 _placePosition;
        private Entity _unit;
        private ITowerPanel _placePanel;
        private RectTransform _iconRect;

        public void Init()
        {
            _iconRect = _icon.GetComponent<RectTransform>();
            _placePanel = GetComponentInParent<ITowerPanel>();
            SetEmpty();
        }

        /// <summary>
        /// Puts the icon back at the cell centre and drops any drag in progress.
        /// </summary>
        public void Show(Sprite icon, int dataIndex, bool available = true)
        {
            _frame.enabled = true;
            _icon.enabled = true;
            _icon.sprite = icon;
            _icon.gameObject.SetActive(true);
            _iconRect.SetParent(transform);
            _iconRect.localPosition = Vector3.zero;
            DataIndex = dataIndex;
            _available = available;
            if (!_available)
            {
                SetNormal();
            }

            _inDrag = false;
            _pointerDown = false;
        }

        public void SetIndex(int index)
        {
            DataIndex = index;
        }

        /// <summary>
        /// Leaves DataIndex unchanged, so callers that need a new index follow up with SetIndex.
        /// </summary>
        public void SetEmpty()
        {
            _available = false;
            _frame.enabled = false;
            _icon.enabled = false;
            _iconRect.localPosition = Vector3.zero;
            _iconRect.SetParent(transform);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if(!_available)
                return;
            if(!_selected)
                SetHighlighted();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Moving onto a child element is not a full exit, so hovering over the icon keeps the
            // highlight.
            if (!eventData.fullyExited)
            {
                return;
            }
            if(!_selected)
                SetNormal();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!_available)
            {
                return;
            }

            // Ignores a release whose press did not begin on this element.
            if (!_pointerDown)
            {
                return;
            }

            _pointerDown = false;

            if (_inDrag)
            {
                _inDrag = false;
                _iconRect.SetParent(transform);
                // The icon is first parented back to the cell; SetParent keeps its world position,
                // so the check still uses the drop point. A swap is asked for only past half the
                // icon's scaled width, for example more than 50 pixels for a width of 100 at scale
                // 1. Otherwise, or if the panel refuses, the icon snaps back to the centre.
                if (!(((Vector2)_iconRect.position - _initialPosition).magnitude >
                    _iconRect.rect.width * _iconRect.lossyScale.x / 2 &&
                    _placePanel.Swap(_iconRect.position, _initialPosition)))
                {
                    _iconRect.localPosition = Vector3.zero;
                }
            }
            else
            {
                    // Any button other than left, middle included, counts as a right click.
                    if (eventData.button == PointerEventData.InputButton.Left)
                    {
                        _placePanel.OnPlaceLeftClick(DataIndex);
                    }
                    else
                    {
                        _placePanel.OnPlaceRightClick(DataIndex);
                    }     
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if(!_available)
                return;
            
            // A press clears the selection index, so each element deselects on the next game-state
            // update.
            GameState.CommonState.towerOutIndex = -1;
            
            _pointerDown = true;

            _initialMousePosition = Input.mousePosition;
            _initialPosition = _iconRect.position;
        }

        private void Update()
        {
            if (!_available)
            {
                return;
            }

            if (_pointerDown && !_inDrag)
            {
                if (_dragOffset < (Input.mousePosition - (Vector3)_initialMousePosition).magnitude)
                {
                    _inDrag = true;
                    // Reparenting to the grandparent and moving the icon last lets it draw above
                    // all cells; movement starts on the next frame.
                    _iconRect.SetParent(transform.parent.parent);
                    _iconRect.transform.SetAsLastSibling();
                    return;
                }
            }

            if (_inDrag)
            {
                var rectPos = ((float3)_parentRect.position).xy;
                Vector2 mousePos = Input.mousePosition;
                var rect = _parentRect.rect;
                var s = _iconRect.lossyScale.x;
                // With custom places, the drag is clamped vertically to the parent rect's scaled
                // height centred on its position; otherwise it is clamped to one full scaled
                // height below that position. Horizontally it stays within half the scaled width
                // on each side.
                if (_placePanel.IsCustomPlaces)
                    mousePos.y = math.clamp(Input.mousePosition.y, rectPos.y - rect.height * s/2,
                        rectPos.y + rect.height * s/2);
                else
                    mousePos.y = math.clamp(Input.mousePosition.y, rectPos.y - rect.height*s, rectPos.y);
                mousePos.x = math.clamp(Input.mousePosition.x, rectPos.x - rect.width * s/2,
                    rectPos.x + rect.width * s/2);
                _iconRect.position = mousePos;
            }
        }

        private void SetHighlighted()
        {
            _icon.color = new Color32(0xAD, 0xAD, 0xAD, 0xFF);
        }

        private void SetSelected()
        {
            _icon.color = new Color32(0x82, 0x82, 0x82, 0xFF);
        }

        private void SetNormal()
        {
            _icon.color = Color.white;
        }

        public void StartInit()
        {
            SetNormal();
        }

        private bool _selected;
        public void GameStateUpdateConsume()
        {
            if(!_available)
                return;
            // Selected when towerOutIndex equals this element's non-negative DataIndex; any value
            // above 40 selects every available element.
            var towerOutIndexInBounds = GameState.CommonState.towerOutIndex == this.DataIndex && this.DataIndex >= 0;
            var towerOutIndexOutOfBounds = GameState.CommonState.towerOutIndex > 40;
            var selected = (towerOutIndexInBounds) || towerOutIndexOutOfBounds;
            // The tint is rewritten only when the selection changes, so a hover tint stays until
            // then.
            if (_selected != selected)
            {
                _selected = selected;
                if (_selected)
                {
                    SetSelected();
                }
                else
                {
                    SetNormal();
                }
            }
        }
    }
}
