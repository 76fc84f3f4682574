using System.Linq;
using Components;
using Components.RawComponents;
using Systems.GameStateSystems;
using Unity.Mathematics;
using UnityEngine.UI;
using Utility.EnumsStorage;
using Xunit;

namespace Tests
{
    // Market and airship: once the market (2612) is built, a deal made on its panel (opened with the HUD's market
    // button: 20 wood sold for 10 stone at the settings' rate of 0.5) takes its price from storage, the airship flies
    // out and back, and the stone comes in while it unloads (the HUD's third speed).
    public class MarketTests : PlayTest
    {
        private void RunUntil(System.Func<bool> done, int frames)
        {
            for (int i = 0; i < frames && !done(); i++)
                RunFrames(1);
            Assert.True(done(), Logged);
        }

        [Fact]
        public void ADealOnTheMarketPanelIsPaidFromStorageAndTheAirshipBringsTheGoods()
        {
            StartMatch();
            Hud.Click("_thirdSpeed");
            OrderBuilding(2612, new float2(14f, 14f));
            // A right click drops the market taken up (its preview is a market too).
            Click(new float2(0f, 10f), 1);
            RunUntil(() => Count(typeof(Airship)) == 1, 900);

            UnityEngine.Object.FindObjectOfType<UI.MarketButton>().GetComponent<Button>().onClick.Invoke();
            RunFrames(3);
            var panel = UnityEngine.Object.FindObjectOfType<MarketPanel>();
            Assert.True(panel.Opened);
            Field<Toggle>(panel, "_woodSellToggle").isOn = true;
            Field<Toggle>(panel, "_stoneBuyToggle").isOn = true;
            Field<Slider>(panel, "_slider").value = 10;
            int wood = Singleton<CurrentWood>().CurrentAmount(), stone = Singleton<CurrentStone>().CurrentAmount();
            Enumerable.First(panel.GetComponentsInChildren<Button>(true), b => b.name == "Deal").onClick.Invoke();
            RunFrames(3);
            Assert.Equal(wood - 20, Singleton<CurrentWood>().CurrentAmount());
            Assert.Equal(AirshipState.ForwardFlight, GameState.CommonState.airshipState);

            RunUntil(() => GameState.CommonState.airshipState == AirshipState.Unloading, 600);
            RunUntil(() => GameState.CommonState.airshipState == AirshipState.ReadyToDeal, 600);
            Assert.Equal(stone + 10, Singleton<CurrentStone>().CurrentAmount());
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
