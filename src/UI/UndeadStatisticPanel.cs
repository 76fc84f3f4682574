/*
 * Statistics screen for undead resources. It shows current and maximum zombies, bones and spirit
 * from GameState, together with the last day's figures from LastDayUndeadResourcesStatistic. It
 * also holds a plot panel and two value panels. StartInit initializes the plot and then fills the
 * texts. After that, the texts refresh when the game-state update flags include Resources or
 * DayState, and on localization updates, while the plot redraws on DailyStatisticUpdate or
 * whenever the screen is shown. Showing and hiding switch the canvas rather than the object. The
 * section toggles play a click sound when opening and a close sound when closing.
 */
using Systems.GameStateSystems;
using TMPro;
using UnityEngine;

namespace UI
{
	public class UndeadStatisticPanel : MonoBehaviour, IGameStateUpdateConsumer, InterfacesStorage.ILocalizationUpdateHandler
	{
		[SerializeField] private Canvas _canvas;
		[SerializeField] private UndeadPlotPanel _plotPanel;
		[SerializeField] private Statistic.UndeadValuePanel _allowancePanel;
		[SerializeField] private Statistic.UndeadValuePanel _spreaderPanel;

		[SerializeField] private GameObject _zombiesStatistic;
		[SerializeField] private GameObject _spiritStatistic;
		[SerializeField] private GameObject _bonesStatistic;

		//Zombies
		[SerializeField] private TMP_Text _totalZombie;
		[SerializeField] private TMP_Text _totalZombieValue;
		[SerializeField] private TMP_Text _totalZombieMax;
		[SerializeField] private TMP_Text _zombiesByBurial;
		[SerializeField] private TMP_Text _zombiesByCorpses;
		[SerializeField] private TMP_Text _zombiesByCemetery;
		//Bones
		[SerializeField] private TMP_Text _totalBones;
		[SerializeField] private TMP_Text _totalBonesValue;
		[SerializeField] private TMP_Text _totalBonesMax;
		[SerializeField] private TMP_Text _zombieToBonesLastDay;
		[SerializeField] private TMP_Text _bonesLastDay;
		//Spirit
		[SerializeField] private TMP_Text _totalSpirit;
		[SerializeField] private TMP_Text _totalSpiritValue;
		[SerializeField] private TMP_Text _totalSpiritMax;
		[SerializeField] private TMP_Text _spiritLastDay;

		private bool _firstShow = true;

		public void StartInit()
		{
			// The plot is initialized before the first text fill and before any UpdateView call.
			_plotPanel.Initialize();
			UpdateStatistic();
		}

		public void GameStateUpdateConsume()
		{
			// Either flag alone triggers a text refresh.
			if (GameState.UpdateFlag.HasAnyFlags(GameStateUpdateFlag.Resources | GameStateUpdateFlag.DayState))
				UpdateStatistic();

			// The plot redraw is independent of the text refresh and only follows daily statistic
			// updates.
			if (GameState.UpdateFlag.HasAnyFlags(GameStateUpdateFlag.DailyStatisticUpdate))
				_plotPanel.UpdateView();
		}

		/// <summary>
		/// Each resource appears as a combined "value/max" and as separate fields, e.g. 12 of 20
		/// gives "12/20", "12" and "20"; last-day fields come from the stored daily container.
		/// </summary>
		private void UpdateStatistic()
		{
			//Zombies
			_totalZombie.text = $"{GameState.CommonState.populationValue}/{GameState.CommonState.populationMaxValue}";
			_totalZombieValue.text = $"{GameState.CommonState.populationValue}";
			_totalZombieMax.text = $"{GameState.CommonState.populationMaxValue}";
			_zombiesByBurial.text = GameState.LastDayUndeadResourcesStatistic.zombiesByBurial.ToString();
			_zombiesByCorpses.text = GameState.LastDayUndeadResourcesStatistic.zombiesByCorpses.ToString();
			_zombiesByCemetery.text = GameState.LastDayUndeadResourcesStatistic.zombiesByCemetery.ToString();
			//Bones
			_totalBones.text = $"{GameState.ResourceState.bonesValue}/{GameState.ResourceState.bonesMaxValue}";
			_totalBonesValue.text = GameState.ResourceState.bonesValue.ToString();
			_totalBonesMax.text = GameState.ResourceState.bonesMaxValue.ToString();
			_zombieToBonesLastDay.text = GameState.LastDayUndeadResourcesStatistic.zombieToBones.ToString();
			_bonesLastDay.text = GameState.LastDayUndeadResourcesStatistic.bones.ToString();
			//Spirit
			_totalSpirit.text = $"{GameState.ResourceState.spiritValue}/{GameState.ResourceState.spiritMaxValue}";
			_totalSpiritValue.text = GameState.ResourceState.spiritValue.ToString();
			_totalSpiritMax.text = GameState.ResourceState.spiritMaxValue.ToString();
			_spiritLastDay.text = GameState.LastDayUndeadResourcesStatistic.spirit.ToString();
		}

		public void Show()
		{
			_canvas.enabled = true;
			// The plot range is set to the current day count before drawing.
			_plotPanel.SetCurrentRange(GameState.CommonState.dayCount);
			_plotPanel.UpdateView();

			// Only on the first Show is the object deactivated and reactivated once, which runs
			// Unity's OnDisable and OnEnable on it and its children.
			if (_firstShow == false)
				return;

			_firstShow = false;
			gameObject.SetActive(false);
			gameObject.SetActive(true);
		}

		public void Hide()
		{
			Audio.AudioManager.PlayUISound(Audio.UIAudioEvent.CloseClick);
			// Only the canvas is turned off; the object stays active and keeps handling updates.
			_canvas.enabled = false;
		}

		public void SetZombiesActive(bool value)
		{
			Audio.AudioManager.PlayUISound(value ? Audio.UIAudioEvent.Click : Audio.UIAudioEvent.CloseClick);
			_zombiesStatistic.SetActive(value);
		}

		public void SetAllowanceActive(bool value)
		{
			Audio.AudioManager.PlayUISound(value ? Audio.UIAudioEvent.Click : Audio.UIAudioEvent.CloseClick);
			_allowancePanel.gameObject.SetActive(value);
		}

		public void SetSpreaderActive(bool value)
		{
			Audio.AudioManager.PlayUISound(value ? Audio.UIAudioEvent.Click : Audio.UIAudioEvent.CloseClick);
			_spreaderPanel.gameObject.SetActive(value);
		}

		public void SetBonesActive(bool value)
		{
			Audio.AudioManager.PlayUISound(value ? Audio.UIAudioEvent.Click : Audio.UIAudioEvent.CloseClick);
			_bonesStatistic.SetActive(value);
		}

		public void SetSpiritActive(bool value)
		{
			Audio.AudioManager.PlayUISound(value ? Audio.UIAudioEvent.Click : Audio.UIAudioEvent.CloseClick);
			_spiritStatistic.SetActive(value);
		}

		public void SetPlotActive(bool value)
		{
			Audio.AudioManager.PlayUISound(value ? Audio.UIAudioEvent.Click : Audio.UIAudioEvent.CloseClick);

			// The plot is switched through its own Show and Hide rather than SetActive.
			if (value)
				_plotPanel.Show();
			else
				_plotPanel.Hide();
		}

		public void OnLocalizationUpdate()
		{
			// All fields are rewritten through UpdateStatistic, as on a resource update.
			UpdateStatistic();
		}
	}
}
