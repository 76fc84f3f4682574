// Test support: a button the scene's HUD holds clicked as the player clicks it, a left click the event system hands
// it (a hidden or disabled button does nothing), found by its name in the scene (the main buttons are named after the
// fields of MainButtonsManager that hold them: "_thirdSpeed", "_researchButton", "_meteoriteSpellButton"...).
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility.EnumsStorage;

namespace Tests
{
    public static class Hud
    {
        public static void Click(string button) =>
            UnityEngine.Object.FindObjectsOfType<Button>().Single(b => b.name == button)
                .OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });

        // The HUD's time button of a speed.
        public static string SpeedButton(TimeScaleTaskType speed) => speed switch
        {
            TimeScaleTaskType.Pause => "_pause",
            TimeScaleTaskType.FirstSpeed => "_firstSpeed",
            TimeScaleTaskType.SecondSpeed => "_secondSpeed",
            TimeScaleTaskType.ThirdSpeed => "_thirdSpeed",
            _ => throw new System.ArgumentOutOfRangeException(nameof(speed))
        };
    }
}
