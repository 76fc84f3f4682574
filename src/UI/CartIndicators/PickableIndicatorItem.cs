/*
 * Shows one floating "+value" pickup label with a resource icon. Show fills it from a view event
 * and restarts its countdown. UpdateView is then called every frame to move it, fade it in and
 * out, and rescale it. Hide makes it invisible so it can be reused. Timer counts down from
 * showTimer, and the owner treats a negative Timer as expired.
 */
using Components.RawComponents;
using Systems;
using Systems.GameStateSystems;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

namespace UI.CartIndicators
{
	[System.Serializable]
	public class PickableIndicatorItem : MonoBehaviour
	{
		[SerializeField] private float showTime;
		[SerializeField] private float hideTime;
		/// <summary>
		/// Total lifetime in seconds. Show copies it into Timer, and elapsed time is measured
		/// against it.
		/// </summary>
		[SerializeField] private float showTimer;

		[SerializeField] private Color defaultTextColor;
		[SerializeField] private Color emptyTextColor;
		
		[SerializeField] private RectTransform rectTransform;
		[SerializeField] private Image valueIcon;
		[SerializeField] private TMP_Text valueText;
		[SerializeField] private CanvasGroup canvasGroup;

		public float ShowTimer => showTimer;
		public float Timer { get; private set; }

		public float2 Position { get; private set; }

		/// <summary>
		/// An unsupported type returns false before the timer, position or text are touched, so the
		/// caller can put the item straight back in its pool.
		/// </summary>
		public bool Show(PickableViewEvent viewEvent)
		{
			var uiSettings = GameState.Settings.globalSettings.data.uiSettings;

			switch (viewEvent.type)
			{
				case PickableResourceType.Food:
					valueIcon.sprite = uiSettings.FoodNtr;
					break;
				case PickableResourceType.Wood:
					valueIcon.sprite = uiSettings.WoodNtr;
					break;
				case PickableResourceType.Stone:
					valueIcon.sprite = uiSettings.StoneNtr;
					break;
				case PickableResourceType.Iron:
					valueIcon.sprite = uiSettings.IronNtr;
					break;
				case PickableResourceType.Money:
					valueIcon.sprite = uiSettings.MoneyNtr;
					break;
				case PickableResourceType.SarangaPoints:
					valueIcon.sprite = uiSettings.SarangaPointsNtr;
					break;
				default:
					Debug.LogError($"Unsupported resource type '{viewEvent.type}'.");
					return false;
			}

			Timer = showTimer;
			Position = viewEvent.position;

			valueText.text = $"+{viewEvent.value}";
			// A value of zero or less is drawn in emptyTextColor.
			valueText.color = viewEvent.value > 0 ? defaultTextColor : emptyTextColor;

			// Starts invisible; the first UpdateView call sets the fade-in alpha.
			canvasGroup.alpha = 0.0f;
			rectTransform.localScale = new Vector3(
				CameraControllerSystem.IndicatorScaleFactor,
				CameraControllerSystem.IndicatorScaleFactor,
				CameraControllerSystem.IndicatorScaleFactor);

			return true;
		}

		public void UpdateView(Vector3 anchor, float deltaTime)
		{
			Timer -= deltaTime;
			rectTransform.anchoredPosition = anchor;

			// Elapsed time since Show. With showTimer 2 and showTime 0.5, elapsed 0.25 gives alpha
			// 0.5.
			var showTimer = this.showTimer - Timer;
			if (showTimer < showTime)
			{
				canvasGroup.alpha = showTimer / showTime;
			}
			else
			{
				// Fades out over the last hideTime seconds. With hideTime 0.5 and Timer 0.25,
				// alpha is 0.5; while Timer is above hideTime, alpha stays at 1.
				canvasGroup.alpha = math.min(1.0f, Timer / hideTime);
			}

			var globalSettings = GameState.Settings.globalSettings.data;
			// The camera factor is used as the interpolation weight between the configured minimum
			// and maximum scale.
			var scale = math.lerp(globalSettings.pickableScaleLimits.x, globalSettings.pickableScaleLimits.y, CameraControllerSystem.IndicatorScaleFactor);
			rectTransform.localScale = new Vector3(scale, scale, scale);
		}

		public void Hide()
		{
			canvasGroup.alpha = 0.0f;
		}
	}
}
