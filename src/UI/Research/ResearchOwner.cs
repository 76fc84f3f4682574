/*
 * Shows one research-owning building in the research panel as an icon and a border, keyed by
 * objectId. StartInit must run before the first update: it finds the parent ResearchPanel, whose
 * sprites the update reads. It also records ownerName under objectId in the shared owner name map
 * and sets up the hover hint. On updates flagged for buildings or research, GetState reads the
 * owner state map. Only when that state differs from the last one drawn does the owner pick a
 * border from the town hall or regular set and an icon from the lock, mono or color sprite, then
 * refresh the hint.
 */
using System;
using System.Linq;
using UI.InterfacesStorage;
using UI.Utility;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UI;
using Attributes;
using Systems.GameStateSystems;

namespace UI.Research
{
    /// <summary>
    /// Класс отображения доступных для строительства зданий в панели исследований.
    /// </summary>
    [Serializable]
    public class ResearchOwner : MonoBehaviour, IGameStateUpdateConsumer, ILocalizationUpdateHandler
    {
        private ResearchPanel    _researchPanel;
        
        /// <summary>
        /// Starts at NotAvailable, so an owner still NotAvailable on the first update keeps the
        /// sprites set in the inspector.
        /// </summary>
        private ResearchOwnerStateType       _ownerState = ResearchOwnerStateType.NotAvailable;

        /// <summary>
        /// Selects the town hall border sprites instead of the regular owner ones.
        /// </summary>
        [SerializeField]
        private bool             isTownHall;
        [SerializeField]
        private Image            icon;
        [SerializeField]
        private Image            stateBorder;
        [SerializeField]
        private ResearchOwnerHintable    ownerHintable;
        
        [SerializeField]
        private string           ownerName;
        [UniqueIdentifierReference(false)]
        public  int              objectId;
        
        [SerializeField]
        private Sprite           lockIcon;
        [SerializeField]
        private Sprite           monoIcon;
        [SerializeField]
        private Sprite           colorIcon;
        
        public void StartInit()
        {
            // Get panel component from hierarchy.
            _researchPanel = GetComponentInParent<ResearchPanel>();

            // Init map with owner structures.
            GameState.ResearchesState.OwnerNameMap[objectId] = ownerName;
            
            // The hint title is built before any state is known, so it starts with the not-built
            // wording.
            ownerHintable.Initialize(ownerName);
        }
        
        public void GameStateUpdateConsume()
        {
            if (!GameStateUpdateTasksUtility.HasAnyFlags(GameState.UpdateFlag,
                    GameStateUpdateFlag.Buildings | GameStateUpdateFlag.Researches))
            {
                return;
            }

            var currentOwnerState = GetState();

            // Compare current and previous states.
            if (_ownerState == currentOwnerState)
            {
                return;
            }
            
            // Stored before drawing; an unchanged state has already returned above, leaving the
            // sprites untouched.
            _ownerState = currentOwnerState;
            
            switch (_ownerState)
            {
                case ResearchOwnerStateType.Available:
                    stateBorder.sprite = isTownHall ? 
                        _researchPanel.townHallAvailableBorder :
                        _researchPanel.ownerAvailableBorder;
                    break;
                
                // Active and Complete share the same border and icon.
                case ResearchOwnerStateType.Active:
                    stateBorder.sprite = isTownHall ? 
                        _researchPanel.townHallCompleteBorder :
                        _researchPanel.ownerCompleteBorder;
                    break;
                case ResearchOwnerStateType.Complete:
                    stateBorder.sprite = isTownHall ? 
                        _researchPanel.townHallCompleteBorder :
                        _researchPanel.ownerCompleteBorder;
                    break;
                default:
                    stateBorder.sprite = isTownHall
                        ? _researchPanel.townHallCloseBorder
                        : _researchPanel.ownerCloseBorder;
                    break;
            }

            switch (_ownerState)
            {
                case ResearchOwnerStateType.Available:
                    icon.sprite = monoIcon;
                    break;
                case ResearchOwnerStateType.Active:
                case ResearchOwnerStateType.Complete:
                    icon.sprite = colorIcon;
                    // Marks the hint as built. Nothing here clears that flag, so a later change to
                    // another state keeps the built wording.
                    ownerHintable.SetActive();
                    break;
                default:
                    icon.sprite = lockIcon;
                    break;
            }
            
            // Refreshes the hint title after every state change.
            ownerHintable.UpdateView();
        }

        /// <summary>
        /// Функция для получения текущего состояния дочерних элементов и рынка.
        /// </summary>
        /// <returns>Состояние исследования.</returns>
        private ResearchOwnerStateType GetState()
        {
            // Get current state of researches.
            var stateMap = GameState.ResearchesState.OwnerStateMap;

            if (!stateMap.ContainsKey(objectId))
            {
                Debug.LogError($"Missing owner state for object id '{objectId}'.");
            }

            return stateMap[objectId];
        }
        
        public void OnLocalizationUpdate()
        {
            // Rebuilds the title with strings from the new locale.
            ownerHintable.UpdateView();
        }
    }
}
