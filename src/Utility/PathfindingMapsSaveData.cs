/*
 * Several serializable save records for separate systems are grouped in one place. They cover
 * flow-field generation progress, pulled event and inner triggers, triggered win and message
 * triggers, and formation factors stored globally and per squad. They also cover market and
 * airship state, disease processing, and research progress with completed building and research
 * ids. Each record groups plain values and component structs, and arrays, for one subsystem.
 */
using System;
using Unity.Mathematics;
using Newtonsoft.Json;
using Unity.Collections;
using Unity.Entities;

namespace Utility
{
    [Serializable]
    public struct FlowFieldGenerationData
    {
        public bool isGoal;
        public int currentRegionCellCost;
        public int currentRegionCellIndex;
        /// <summary>
        /// startIncludedIndex and endExcludedIndex form a half-open range. For example, 4 and 10
        /// cover indices 4 to 9, six items, and equal values cover none.
        /// </summary>
        public int startIncludedIndex;
        public int endExcludedIndex;
        public int generatedFlowFieldIndex;
        public GenerationRegionData regionData;
    }

    [Serializable]
    public struct EventTriggersSaveData
    {
        /// <summary>
        /// Both trigger lists are arrays of singleton buffer element structs, saved as whole
        /// elements.
        /// </summary>
        public Components.SingletonComponents.PulledTriggersElement[] pulledTrigger;
        public Components.SingletonComponents.PulledInnerTriggersElement[] pulledInnerTrigger;
    }

    [Serializable]
    public struct MissionsSaveData
    {
        public Components.SingletonComponents.TriggeredWinTriggerElement[] triggeredWinTrigger;
        public Components.SingletonComponents.TriggeredMessageTriggerElement[] triggeredMessageTrigger;
    }

    [Serializable]
    public struct FormationSaveData
    {
        /// <summary>
        /// currentFormationFactor and currentFormationDensity hold the active formation, while
        /// squadStoredFormationFactors keeps one factor and density per squad flag.
        /// </summary>
        public int2 currentFormationFactor;
        public float currentFormationDensity;
        public FormationSquadSaveData[] squadStoredFormationFactors;
    }

    [Serializable]
    public struct FormationSquadSaveData
    {
        public int squadFlag;
        public int2 formationFactor;
        public float formationDensity;
    }

    [Serializable]
    public struct MarketSaveData
    {
        /// <summary>
        /// These three are nullable, so each can be saved as absent (null), while airship is always
        /// stored as a value.
        /// </summary>
        public Components.AirshipUnloading? airshipUnloading;
        public Components.AirshipFlight? airshipFlight;
        public Components.AirshipResourcesDeal? airshipResourcesDeal;
        public Components.Airship airship;
        
        /// <summary>
        /// The airship transform is stored separately as a float3 translation and float4 rotation.
        /// </summary>
        public float3 airshipTranslation;
        public float4 airshipRotation;
        
        public bool animationLoop;
        public float animationState;
        public float animationTime;

        /// <summary>
        /// The last deal and the repeat flag are saved together so a repeated deal can be restored.
        /// </summary>
        public Components.Structs.MarketDeal lastMarketDeal;
        public bool repeatDealState;
        
        public bool openAfterUnloadState;
        
        public bool openNotEnoughState;
    }

    [Serializable]
    public struct DiseaseSaveData
    {
        public bool processed;
        public float startTime;
    }

    [Serializable]
    public struct ResearchSaveData
    {
        public int currentResearchId;
        public float progress;
        public float speed;
        /// <summary>
        /// Completed buildings and researches are saved as id arrays, with the current research id,
        /// progress and speed.
        /// </summary>
        public int[] completeBuildings;
        public int[] completeResearches;

    }
}
