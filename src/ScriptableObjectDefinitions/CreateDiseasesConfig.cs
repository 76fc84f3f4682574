using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    /// <summary>
    /// Used to create a configuration definition for diseases.
    /// </summary>
    [Serializable, CreateAssetMenu(fileName = "diseasesConfigDefinition", menuName = "DNO/Settings/Diseases Config", order = 0)]
    public class DiseasesConfig : ScriptableObject
    {
        /// <summary>
        /// Represents an interval in game ticks between updates of diseases applying.
        /// </summary>
        public int diseasesTick;

        /// <summary>
        /// List of diseases descriptions.
        /// </summary>
        public DiseaseDescription[] diseasesDescriptions;
        
        /// <summary>
        /// List of disease configurations.
        /// </summary>
        public Structs.DiseaseConfiguration[] diseases;
        /// <summary>
        /// The native copy is not serialized by Unity, so it is empty in a freshly loaded asset
        /// until it is built from diseases and disposed by its owner.
        /// </summary>
        public NativeArray<Structs.DiseaseConfiguration> diseasesNative;
    }

    /// <summary>
    /// Represents a description would be shown at the GUI for the particular disease.
    /// </summary>
    [Serializable]
    public class DiseaseDescription
    {
        /// <summary>
        /// Represents a title for description.
        /// </summary>
        public string title;
    
        /// <summary>
        /// Represents a description that needs to be show for the disease.
        /// </summary>
        public string description;
    
        /// <summary>
        /// Represents a disease icon that can be shown at the UI. 
        /// </summary>
        public Sprite diseasesIcon;
    
        /// <summary>
        /// Title of the hint shown for the disease indicator.
        /// </summary>
        public string indicatorHintTitle;
    
        /// <summary>
        /// Description of the hint shown for the disease indicator.
        /// </summary>
        public string indicatorHintDescription;
    }
}
