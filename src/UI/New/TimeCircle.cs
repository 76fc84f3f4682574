/*
 * Registers with UIUpdater on Start and leaves it on destroy; on each UI update it shows the day
 * number and turns the circle with the day cycle.
 */
using Systems.GameStateSystems;
using TMPro;
using UI.InterfacesStorage;
using UnityEngine;


namespace UI.New
{
    public class TimeCircle : MonoBehaviour, IUIUpdateHandler
    {
        [SerializeField]private TMP_Text _dayCount;
        [SerializeField]private RectTransform _circleRectTransform;

        private void Start()
        {
            UIUpdater.AddElementToUpdate(this);
        }

        public void OnUiUpdate()
        {
            _dayCount.text = GameState.CommonState.DayNumber.ToString();
            // A cycle value of 0 puts the circle at 90 degrees and 0.25 puts it at 0, so it turns
            // clockwise as the day passes.
            _circleRectTransform.rotation = Quaternion.Euler(0,0,90-GameState.CommonState.partOfDayCycle*360);
        }

        private void OnDestroy()
        {
            UIUpdater.RemoveElementFromUpdate(this);
        }
    }
}
