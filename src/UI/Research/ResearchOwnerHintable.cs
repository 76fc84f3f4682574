/*
 * Hover hint for a research owner, titled with a built or not-built prefix followed by the
 * localized object name; SetActive switches to the built prefix for good. UpdateView rebuilds the
 * title but re-inits only while the hint is not showing, so an open hint keeps its old text.
 */
using UI.HelpersStorage;

namespace UI.Research
{
    public class ResearchOwnerHintable : HintableElement
    {
        private bool _isActive;
        private string _ownerName;

        private HintData _hintData;

        public void Initialize(string ownerName)
        {
            _ownerName = ownerName;
            
            _hintData.type = HintType.Mouse;
            _hintData.Tittle = (_isActive ? LocalizationStrings.GetResearchesString("builded_owner") : LocalizationStrings.GetResearchesString("build_owner")) + " " + LocalizationStrings.GetObjectString(_ownerName);

            Init(_hintData);
        }

        public void SetActive()
        {
            _isActive = true;
        }

        public void UpdateView()
        {
            _hintData.Tittle = (_isActive ? LocalizationStrings.GetResearchesString("builded_owner") : LocalizationStrings.GetResearchesString("build_owner")) + " " + LocalizationStrings.GetObjectString(_ownerName);
            
            if (IsShowing)
            {
                return;
            }

            Init(_hintData);
        }
    }
}
