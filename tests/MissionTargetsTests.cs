using Components.Commands;
using Components.SingletonComponents;
using Xunit;

namespace Tests
{
    // 3.26 Mission targets: the catalogue's mission has one Win target pulled by a custom trigger (as the inner mission
    // systems pull theirs); met, the game sets the win: WinLoseSingleton isWin, the menu to open on the campaign's win.
    public class MissionTargetsTests : PlayTest
    {
        [Fact]
        public void TheMissionsWinTargetMetWinsTheMission()
        {
            StartMatch();
            RunFrames(10);
            Assert.Equal(0, Count(typeof(WinLoseSingleton)));

            EntityManager.SetComponentData(EntityManager.CreateEntity(typeof(PerformCustomTriggerCommand)),
                new PerformCustomTriggerCommand { count = 1, isWin = true });
            RunFrames(10);

            Assert.True(Singleton<WinLoseSingleton>().isWin, Logged);
            Assert.Equal(UI.MainMenuScripts.MenuOpenState.CampaignWin, Options.Options.Instance.currentMenuOpenState);
            Assert.Equal(0, Count(typeof(PerformCustomTriggerCommand)));
        }
    }
}
