using System;
using System.Collections.Generic;
using System.IO;
using Drasario.Core.Localization;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Contains all the data representing the Engineers and their appearance. Also link to where their data is stored
    /// </summary>
    public class EngineerOutfits : ScriptableObject
    {
        /// <summary>
        /// Getter and Setter of the path string for the Asset Bundle holding an Engineer's data
        /// </summary>
        public string EngineerBundleFilePath
        {
            get { return _engineerBundleFilePath; }
            set { _engineerBundleFilePath = value; }
        }

        /// <summary>
        /// Getter and Setter of the shader uniform used for the Engineer's head sprite sheet
        /// </summary>
        public string ShaderUniformHeadOffset
        {
            get { return _shaderUniformHeadOffset; }
            set { _shaderUniformHeadOffset = value; }
        }

        
        /// <summary>
        /// Getter and Setter of the shader uniform used for the Engineer's suit sprite sheet
        /// </summary>
        public string ShaderUniformSuitOffset
        {
            get { return _shaderUniformSuitOffset; }
            set { _shaderUniformSuitOffset = value; }
        }
        
        /// <summary>
        /// Getter and setter of the LocalizedString reference
        /// </summary>
        [HideInInspector]
        public LocalizedString LocalizedNames
        {
            get => _localizedNames;
            set => _localizedNames = value;
        }

        /// <summary>
        /// Getter of the different header UV offsets / portraits
        /// </summary>
        public List<HeadSettings> Heads => _heads;

        /// <summary>
        /// Getter of the suit setting related to the MechanicSuit
        /// </summary>
        public SuitSettings MechanicSuit => _mechanicSuit;
        
        /// <summary>
        /// Getter of the suit setting related to the BuilderSuit
        /// </summary>
        public SuitSettings BuilderSuit => _builderSuit;
        
        /// <summary>
        /// Getter of the suit setting related to the ScientistSuit
        /// </summary>
        public SuitSettings ScientistSuit => _scientistSuit;
        
        /// <summary>
        /// Getter of the suit setting related to the PremiumSuit
        /// </summary>
        public SuitSettings PremiumSuit => _premiumSuit;
        
        /// <summary>
        /// Getter of the suit setting related to the SocialSuit
        /// </summary>
        public SuitSettings SocialSuit => _socialSuit;

        [SerializeField, HideInInspector] private string _engineerBundleFilePath = ""; 
        /// <summary>
        /// The default uniform names must match the property names in the engineer shader that
        /// receives the UV offsets.
        /// </summary>
        [SerializeField, HideInInspector] private string _shaderUniformHeadOffset = "_headOffset";
        [SerializeField, HideInInspector] private string _shaderUniformSuitOffset = "_suitOffset";
        /// <summary>
        /// The field is serialized and visible in the inspector, while the property is hidden, so
        /// the asset is edited through the field.
        /// </summary>
        [SerializeField] private LocalizedString _localizedNames = new LocalizedString();
        [SerializeField, HideInInspector] private List<HeadSettings> _heads = new List<HeadSettings>();
        [SerializeField, HideInInspector] private SuitSettings _mechanicSuit = new SuitSettings();
        [SerializeField, HideInInspector] private SuitSettings _builderSuit = new SuitSettings();
        [SerializeField, HideInInspector] private SuitSettings _scientistSuit = new SuitSettings();
        [SerializeField, HideInInspector] private SuitSettings _premiumSuit = new SuitSettings();
        [SerializeField, HideInInspector] private SuitSettings _socialSuit = new SuitSettings();
    }

    /// <summary>
    /// Setting class holding the offset of the portrait in the atlas and the Sprite of the head portrait itself 
    /// </summary>
    [Serializable]
    public class HeadSettings
    {
        /// <summary>
        /// Getter of the name of the Header sprite or a warning there isn't one attached to this outfit
        /// </summary>
        public string Name => _portrait.FilePath != string.Empty ? Path.GetFileName(_portrait.FilePath) : "Chose a portrait";

        /// <summary>
        /// Getter And Setter of the UV Offset used for head replacement
        /// </summary>
        public Vector2 UVOffset
        {
            get { return _uvOffset; }
            set { _uvOffset = value; }
        }

        /// <summary>
        /// Getter and Setter of the asset reference pointing to the head sprite in its atlas
        /// </summary>
        public ResourceRef Portrait
        {
            get => _portrait;
            set => _portrait = value;
        }
        
        [SerializeField, HideInInspector] private Vector2 _uvOffset = Vector2.zero;
        [SerializeField, HideInInspector] private ResourceRef _portrait = ResourceRef.New<Sprite>();
    }

    /// <summary>
    /// Contains the different necessary information for chosing a male or female Engineer's suit in PerformanceShop
    /// </summary>
    [Serializable]
    public class SuitSettings
    {
        /// <summary>
        /// Getter and setter of the UV offset used to display a different part of the Engineer suit atlas depending on Engineer's character
        /// </summary>
        public Vector2 UVOffset
        {
            get { return _uvOffset; }
            set { _uvOffset = value; }
        }

        [SerializeField, HideInInspector] private Vector2 _uvOffset = Vector2.zero;
    }
}
