/*
 * HintType lists the hint variants, from Mouse at 0 to MarketMain at 8, and is the value
 * IHintManager.MoveHint receives.
 */
namespace UI.HelpersStorage
{
    public enum HintType
    {
        Mouse = 0,
        Full = 1,
        MainButtonsFull = 2,
        Image = 3,
        ResearchIndicator = 4,
        MouseResearchFull = 5,
        MouseResearchShortcut = 6,
        MarketMouse = 7,
        MarketMain = 8
    }
}
