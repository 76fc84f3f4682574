/*
 * Two enums name the states in which the main menu opens and the ways a mission is opened.
 */
using UnityEngine;
using UnityEngine.Localization;

namespace UI.MainMenuScripts
{
    public enum MenuOpenState { Default, CampaignWin, CampaignLose, ChangedBranch, BlockMission, Endless, Sandbox }
    public enum MissionOpenState { Menu, Load, Restart, Trigger}
}
