/*
 * Contract for hints: show one from HintData, optionally without delay, hide it, or move it by
 * HintType.
 */
using UI.HelpersStorage;

namespace UI
{
    public interface IHintManager
    {
        void HideHint();
        void ShowHint(HintData hintData, bool withoutDelay);
        void MoveHint(HintType type);
    }
}
