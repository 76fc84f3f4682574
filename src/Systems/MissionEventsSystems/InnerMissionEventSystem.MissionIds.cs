/*
 * Mission-event helpers for the inner mission event system: a fixed table of mission ids, a
 * position setter, an end-campaign choice window and a message shown when a building is in view.
 * The choice window's texts, video and cutscene are picked by testing _missionId against
 * 891890970, and its two callbacks may unlock achievements before showing the win cutscene. The
 * building message writes trigger 2 to the buffer only if the building's bounds are visible.
 */
using Components;
using Door407.Integrations.Runtime;
using UI;
using UI.New;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace Systems.MissionEventsSystems
{
    public partial class InnerMissionEventSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Fixed list of mission id values; it includes 891890970 and -18442317, the two ids the
        /// end-campaign window tests for.
        /// </summary>
        private readonly int[] _missionIdsWithTriggers =
        {
        0,
        1,
        -597802395,
        -2001413388,
        -226492927,
        -1286678774,
        -265554580,
        57808652,
        891890970,
        669943558,
        -683937258,
        -554986417,
        -1686517888,
        2,
        1171731732,
        -619759290,
        -216410463,
        -440476210,
        975078832,
        -1473307584,
        1328922842,
        1212891547,
        428870644,
        -18442317,
        1740925034,
        308078077,
        -1014087304,
        -709105325,
        13673588,
        -726675576,
        2012536894,
        -900579389,
        -2092694633,
        -707423721
        };

        /// <summary>
        /// The entity argument is unused and only translation.Value is kept, so when this runs over
        /// several entities the last one visited sets _position.
        /// </summary>
        private void SetPositionFromTranslation(Entity e, in Translation translation)
        {
            _position = translation.Value;
        }

        private void ShowEndCampaignChoiceWindow()
        {
            // Each call creates a new copy of the window prefab.
            var endCampaignCustomChoiceWindow = Object.Instantiate(EventSettings.endCampaignCustomСhoiceWindow);
            UIViewManager.AddCustomUIToCanvas(endCampaignCustomChoiceWindow.gameObject);
            // After the window is added to the canvas, unit scale and zero sizeDelta and
            // anchoredPosition leave its size and place to its anchors alone.
            endCampaignCustomChoiceWindow.transform.localScale = Vector3.one;
            var rectTransform = endCampaignCustomChoiceWindow.GetComponent<RectTransform>();
            rectTransform.sizeDelta = Vector2.zero;
            rectTransform.anchoredPosition = Vector2.zero;
            // Id 891890970 picks the mission10 texts, cutscene and video; any other id, including
            // -18442317, picks the mission10a ones.
            endCampaignCustomChoiceWindow.ShowTwoButtons(LocalizationStrings.GetMissionsString(_missionId == 891890970
                        ? EventSettings.mission10ChooseLeftText
                        : EventSettings.mission10aChooseLeftText),
                    LocalizationStrings.GetMissionsString(_missionId == 891890970
                        ? EventSettings.mission10ChooseRightText
                        : EventSettings.mission10aChooseRightText),
                    () =>
                    {
                        // Achievements are touched only when the store integration is ready, and
                        // each is unlocked only if it is still locked and the id matches; any id
                        // other than the two tested unlocks neither.
                        if (StoreAPI.IntegrationEnabledAndReady)
                        {
                            if (!StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_KING_BRANCH_COMPLETE") &&
                                _missionId == 891890970)
                                StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_KING_BRANCH_COMPLETE");

                            if (!StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_REBEL_BRANCH_COMPLETE") &&
                                _missionId == -18442317)
                                StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_REBEL_BRANCH_COMPLETE");
                        }


                        UIViewManager.ShowWinCutscene();
                    }, () =>
                    {
                        if (StoreAPI.IntegrationEnabledAndReady)
                        {
                            if (!StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_KING_BRANCH_COMPLETE") &&
                                _missionId == 891890970)
                                StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_KING_BRANCH_COMPLETE");

                            if (!StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_REBEL_BRANCH_COMPLETE") &&
                                _missionId == -18442317)
                                StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_REBEL_BRANCH_COMPLETE");
                        }
                        
                        // Only the right-hand choice sets a cutscene start scene, using the same
                        // id test, and does so before ShowWinCutscene; the left choice shows the
                        // win cutscene without setting one.
                        CutScene.DataSubstitute(_missionId == 891890970
                            ? EventSettings.mission10RightCutscene.startScene
                            : EventSettings.mission10aRightCutscene.startScene);
                        UIViewManager.ShowWinCutscene();
                    }, _missionId ==
                        891890970
                        ? EventSettings.Mission10CustomСhoiceVideoClipReference.OperationHandle.Result as
                          UnityEngine.Video.VideoClip
                        : EventSettings.Mission10aCustomСhoiceVideoClipReference.OperationHandle.Result as
                          UnityEngine.Video.VideoClip);
        }

        private void ShowMessageIfBuildingVisible(in BuildingBase buildingBase)
        {
            // When the building's bounds are not visible the method returns at once, so no message
            // is shown and nothing is buffered.
            if (!IsAreaVisible(buildingBase.currentMapWorldBounds))
                return;

            UIViewManager.ShowCharacterMessage(EventSettings.mission4aScottMessage);
            TriggerToBuffer(2);
        }
    }
}
