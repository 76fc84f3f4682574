/*
 * Asset of four flags, each deactivating a group of interface buttons: research, market, gates and
 * spells.
 */
using UnityEngine;

namespace ScriptableObjectDefinitions
{
	[CreateAssetMenu(fileName = "UiSpecialsConfigDefinition", menuName = "DNO/Settings/Ui Specials Config", order = 0)]
	public class UISpecialsConfig : ScriptableObject
	{
		public bool DeactivateResearchButton;

		public bool DeactivateMarketButton;

		public bool DeactivateGatesButtons;

		public bool DeactivateSpellButtons;
	}
}
