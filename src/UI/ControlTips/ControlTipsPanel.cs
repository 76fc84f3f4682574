/*
 * Owns the on-screen control-hint panel and switches among its seven child hint groups.
 * ShowControlTips records the requested hint type and passes it to every child's UpdateView, so
 * each child shows or hides itself. Unless the type is None, it then shows the panel and places it
 * at a reference transform. Language, resolution and input-preset changes re-run the child updates
 * or the placement. AlignOnScreen rebuilds the layout first, so the panel's size is current before
 * it is clamped inside the content area.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.EnumsStorage;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.New;
using Systems.InputSystems;

namespace UI.ControlTips
{
    public class ControlTipsPanel : MonoBehaviour, ILocalizationUpdateHandler, IResolutionUpdateHandler
    {
        [SerializeField] private RectTransform uiContent = default;
        [SerializeField] private RectTransform referenceTransform = default;
        
        [SerializeField] private ConstructionControlTips constructionPanel = default;
        [SerializeField] private SectionConstructionControlTips sectionConstructionPanel = default;
        [SerializeField] private TrapConstructionControlTips trapsConstructionPanel = default;
        [SerializeField] private UnitControlTips unitControlPanel = default;
        [SerializeField] private SetFlagControlTips setFlagPanel = default;
        [SerializeField] private SandboxSpawnBrushTips sandboxSpawnBrushPanel = default;
        [SerializeField] private CopyBuildingTips copyBuildingTips = default;
        
        /// <summary>
        /// The hint type last shown; None means the panel is hidden. ShowControlTips compares
        /// against it, and input-preset changes reuse it.
        /// </summary>
        private ControlTipsType _lastState = ControlTipsType.None;
        /// <summary>
        /// Pending one-frame alignment queued by a resolution change; AlignOnScreen cancels and
        /// clears it whenever it runs.
        /// </summary>
        private DelayedTask _updateTask = null;

        #region UnityEvents

        public void Start()
        {
            // Subscribes in Start and unsubscribes in OnDestroy, so preset changes are heard only
            // after the first Start.
            PlayerInputManager.Instance.onInputChange.AddListener(OnInputTypeChangeCallback);
        }
        
        public void OnDestroy()
        {
            PlayerInputManager.Instance.onInputChange.RemoveListener(OnInputTypeChangeCallback);
        }

        #endregion

        #region Interfaces

        public void ShowControlTips(ControlTipsType controlTipsType)
        {
            // Asking again for the type already shown returns at once, with no child update or
            // relayout.
            if (_lastState == controlTipsType)
            {
                return;
            }
            
            _lastState = controlTipsType;
            // The panel is hidden while the children update, and for None it stays hidden after
            // they have all hidden themselves.
            gameObject.SetActive(false);

            UpdateView(controlTipsType);

            if (controlTipsType == ControlTipsType.None)
            {
                return;
            }
            
            gameObject.SetActive(true);
            AlignOnScreen();
        }

        public void OnLocalizationUpdate()
        {
            constructionPanel.UpdateLocalization();
            sectionConstructionPanel.UpdateLocalization();
            trapsConstructionPanel.UpdateLocalization();
            unitControlPanel.UpdateLocalization();
            setFlagPanel.UpdateLocalization();
            sandboxSpawnBrushPanel.UpdateLocalization();
            copyBuildingTips.UpdateLocalization();
            
            // New strings can change label widths, so the layout is rebuilt before the panel is
            // placed again.
            ContentRebuilder.RebuildContent((RectTransform)transform);
            AlignOnScreen();
        }
        
        public void OnResolutionUpdate()
        {
            // Placement runs one frame later through UIUpdater rather than immediately.
            _updateTask = UIUpdater.CreateDelayedTaskForFrames(AlignOnScreen, 1);
        }

        #endregion

        private void AlignOnScreen()
        {
            var selfTransform = (RectTransform)transform;
            ContentRebuilder.RebuildContent(selfTransform);

            // The reference is moved under uiContent only long enough to read its anchoredPosition
            // in that space, then returned to its own parent.
            var parent = referenceTransform.parent;
            referenceTransform.SetParent(uiContent);
            var referencePosition = referenceTransform.anchoredPosition;
            referenceTransform.SetParent(parent);

            var scale = 1f;
            // Screens narrower than 3:2 shrink the panel to 90%. 1280x1024 gives a ratio of 1.25
            // and a scale of 0.9, while 1920x1080 gives about 1.78 and a scale of 1.
            if (((float)Screen.width / Screen.height) < 1.5)
            {
                scale = 0.9f;
            }
            selfTransform.localScale = new Vector3(scale, scale, scale);

            // The right-edge limit keeps a 50-unit margin. With a content width of 1920, a panel
            // width of 400 and a scale of 1, maxX is 1470, and a reference at x 1600 is pulled
            // back to 1470. Only x is clamped.
            var maxX = uiContent.rect.width - 50f - selfTransform.sizeDelta.x * scale;

            if (referencePosition.x > maxX)
            {
                referencePosition.x = maxX;
            }
            
            selfTransform.anchoredPosition = referencePosition;

            if (_updateTask != null)
            {
                UIUpdater.RemoveDelayedTask(_updateTask);
                _updateTask = null;
            }
        }
        
        private void UpdateView(ControlTipsType controlTipsType)
        {
            constructionPanel.UpdateView(controlTipsType);
            sectionConstructionPanel.UpdateView(controlTipsType);
            trapsConstructionPanel.UpdateView(controlTipsType);
            unitControlPanel.UpdateView(controlTipsType);
            setFlagPanel.UpdateView(controlTipsType);
            sandboxSpawnBrushPanel.UpdateView(controlTipsType);
            copyBuildingTips.UpdateView(controlTipsType);
        }
        
        private void OnInputTypeChangeCallback()
        {
            // Only a visible panel with a hint type is refreshed, because key names and preset
            // elements can change its width.
            if (gameObject.activeSelf && _lastState != ControlTipsType.None)
            {
                UpdateView(_lastState);
                ContentRebuilder.RebuildContent((RectTransform)transform);
                AlignOnScreen();
            }
        }
    }
}
