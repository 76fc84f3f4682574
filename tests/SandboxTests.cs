using Components.RawComponents;
using TMPro;
using UI.Sandbox;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Xunit;

namespace Tests
{
    // 3.32 Sandbox in-match tools: a sandbox match started from the sandbox screen with the cheats the player ticks there.
    public class SandboxTests : MatchTest
    {
        private SandboxSidePanel StartSandbox(System.Action<SandboxPanel> choose)
        {
            var menu = OpenMenu();
            var panel = Field<SandboxPanel>(menu, "_sandboxPanel");
            menu.SandboxButton();
            SkipTutorialOffer(menu);
            choose(panel);
            panel.StartMission();
            RunUntilMatch();
            return Object.FindObjectOfType<SandboxSidePanel>();
        }

        private int Amount<T>() where T : struct, IComponentData, Utility.InterfacesStorage.IUserUIResource =>
            EntityManager.GetOrCacheQuery(typeof(T)).GetSingleton<T>().CurrentAmount();

        // The resources cheat ticked on the sandbox screen gives the side panel its resources tab, whose "+value" buttons
        // add their amounts (the second rate of each, 50) to the town's storage.
        [Fact]
        public void TheResourcesTabsButtonsAddTheirAmounts()
        {
            var side = StartSandbox(panel => Field<Toggle>(panel, "_resourcesToggle").isOn = true);
            Assert.True(side._resourcesButton.activeSelf);
            int wood = Amount<CurrentWood>(), food = Amount<CurrentFood>();

            foreach (string column in new[] { "_woodButtons", "_foodButtons" })
            {
                var plus50 = Field<Transform>(side, column).GetChild(1).GetComponent<SandboxResourceButton>();
                Assert.Equal("+50", Field<TMP_Text>(plus50, "_text").text);
                Field<Button>(plus50, "_button").onClick.Invoke();
            }
            RunFrames(5);

            Assert.Equal(wood + 50, Amount<CurrentWood>());
            Assert.Equal(food + 50, Amount<CurrentFood>());
            Assert.True(EntityManager.GetOrCacheQuery(typeof(AddResourceCheatCommand)).IsEmpty);
        }
    }
}
