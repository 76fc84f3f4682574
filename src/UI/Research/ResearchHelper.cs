/*
 * ResearchOwnerStateType lists the states of a research owner, and ResearchState lists the states
 * of one research. ResearchState adds reasons it cannot run: missing owner, too few resources,
 * parent not researched, or not implemented.
 */
using Systems;
using Unity.Collections;
using Utility.EnumsStorage;

namespace UI.Research
{

    [System.Serializable]
    public enum ResearchOwnerStateType
    {
        Undefended,
        Default,
        Available,
        Active,
        Complete,
        NotAvailable
    }

    public enum ResearchState
    {
        Undefended,
        Active,
        InProcess,
        Completed,
        MissingOwner,
        NoEnoughResources,
        ParentNotResearched,
        NotImplemented
    }
}
