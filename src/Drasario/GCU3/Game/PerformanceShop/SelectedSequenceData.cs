namespace Drasario.GCU3.Game.PerformanceShop
{
    using System;
    using Drasario.Common;
    using Drasario.Game.Actor;
    using UnityEngine;

#if UNITY_EDITOR
    using UnityEditor;
#endif

    /// <summary>
    /// Class containing all data relative to the current selection
    /// </summary>
    public class SelectedSequenceData : IDeletable
    {
        #region Events

        /// <summary>
        /// Event called when we refresh current mode retrieving settings from the selected structure
        /// </summary>
        private Action _refreshFromDataEvent = null;

        /// <summary>
        /// Event called when we refresh current mode retrieving settings from the selected structure
        /// </summary>
        public event Action RefreshFromData
        {
            add
            {
                _refreshFromDataEvent -= value;
                _refreshFromDataEvent += value;
            }
            
            remove
            {
                _refreshFromDataEvent -= value;
            }
        }

        #endregion


        #region Variables (private)

        /// <summary>
        /// Selection mode
        /// </summary>
        private BuildingSelectionMode _selectionMode = BuildingSelectionMode.None;

        /// <summary>
        /// Actor selected
        /// </summary>
        private Transform _selectedTargetTransform = null;

        /// <summary>
        /// Which camera to use and where to look
        /// </summary>
        private SelectionCameraPolicy _cameraPolicy = default;

        /// <summary>
        /// Which camera to use
        /// </summary>
        private Camera _specificCamera = null;

        /// <summary>
        /// Specify if we have to change the transition between Exterior to interior (camera movments)
        /// </summary>
        private SelectionNavigationPolicy _navigationPolicy = default;

        /// <summary>
        /// Is the building print needed
        /// </summary>
        private bool _buildingPrintNeeded = false;

        /// <summary>
        /// Tell if we need to make a close up
        /// </summary>
        private bool _activateCloseUp = false;

        /// <summary>
        /// Where the close up camera is supposed to look. If nothing is set or Vector.Zero
        /// </summary>
        private Vector3 _closeUpWantedAt = PerformanceShopHelper.DefaultCloseUpWantedAt;

        /// <summary>
        /// Optionnal distance ratio for close ups to get closer or further of the close up target
        /// </summary>
        private float _closeUpWantedDistanceRatio = PerformanceShopHelper.DefaultCloseUpDistanceRatio;

        /// <summary>
        /// Is the contextual UI needed
        /// </summary>
        private bool _contextualUINeeded = false;

        /// <summary>
        /// Structure's actor to display stat
        /// </summary>
        private IActor _statisticsUIActor = null;

        /// <summary>
        /// Statistics UI policy
        /// </summary>
        private SelectionStatisticsPolicy _statisticsUIPolicy = default;

        /// <summary>
        /// Which prefix and which suffix to use for the selection name and brand
        /// </summary>
        private SelectionNameAndBrandPolicy _nameAndBrandPolicy = default;

        /// <summary>
        /// Incompatible Vehicle message policy
        /// </summary>
        private IncompatibleVehiclePolicy _incompatibleVehiclePolicy = default;

        /// <summary>
        /// Incompatible Vehicle message
        /// </summary>
        private string _incompatibleVehicleText = string.Empty;

        /// <summary>
        /// Incompatible Vehicle image
        /// </summary>
        private Sprite _incompatibleVehicleSprite = null;

        /// <summary>
        /// Live Back button function
        /// </summary>
        private Func<bool> _handleBackFunction = null;

        /// <summary>
        /// Should the structure (like paint room) currently attached to the current actor unattach with it? (should not be if we open an uimenu)
        /// </summary>
        private bool _unmergeActor = false;

        #endregion

        #region Inherited API

        /// <summary>
        /// Called when the data is deleted via Delete method
        /// </summary>
        public void Delete()
        {
            _selectionMode = BuildingSelectionMode.None;
            _selectedTargetTransform = null;
            _specificCamera = null;
            _statisticsUIActor = null;
            _handleBackFunction = null;
            _refreshFromDataEvent = null;
            _incompatibleVehicleSprite = null;
        }

        #endregion


        #region Public API

        /// <summary>
        /// Selection mode
        /// </summary>
        public BuildingSelectionMode SelectionMode
        {
            get => _selectionMode;
            set => _selectionMode = value;
        }
        
        /// <summary>
        /// Actor selected
        /// </summary>
        public Transform SelectedTargetTransform
        {
            get => _selectedTargetTransform;
            set => _selectedTargetTransform = value;
        }

        /// <summary>
        /// Which camera to use
        /// </summary>
        public SelectionCameraPolicy CameraPolicy
        {
            get => _cameraPolicy;
            set => _cameraPolicy = value;
        }

        /// <summary>
        /// Which camera to use
        /// </summary>
        public Camera SpecificCamera
        {
            get => _specificCamera;
            set => _specificCamera = value;
        }


        /// <summary>
        /// Specify if we have to change the transition between Exterior to interior (camera movments)
        /// </summary>
        public SelectionNavigationPolicy NavigationPolicy
        {
            get => _navigationPolicy;
            set => _navigationPolicy = value;
        }

        /// <summary>
        /// Is the building print needed
        /// </summary>
        public bool BuildingPrintNeeded
        {
            get => _buildingPrintNeeded;
            set => _buildingPrintNeeded = value;
        }

        /// <summary>
        /// Tell if we need to make a close up
        /// </summary>
        public bool ActivateCloseUp
        {
            get => _activateCloseUp;
            set => _activateCloseUp = value;
        }

        /// <summary>
        /// Where the close up camera is supposed to look. If nothing is set or Vector.Zero
        /// </summary>
        public Vector3 CloseUpWantedAt
        {
            get => _closeUpWantedAt;
            set => _closeUpWantedAt = value;
        }

        /// <summary>
        /// Optionnal distance ratio for close ups to get closer or further of the close up target
        /// </summary>
        public float CloseUpWantedDistanceRatio
        {
            get => _closeUpWantedDistanceRatio;
            set => _closeUpWantedDistanceRatio = Mathf.Clamp(value, 0.0f, 1.0f);
        }

        /// <summary>
        /// Is the contextual UI needed
        /// </summary>
        public bool ContextualUINeeded
        {
            get => _contextualUINeeded;
            set => _contextualUINeeded = value;
        }

        /// <summary>
        /// Structure's actor to display stat
        /// </summary>
        public IActor StatisticsUIActor
        {
            get => _statisticsUIActor;
            set => _statisticsUIActor = value;
        }

        /// <summary>
        /// Statistics UI policy
        /// </summary>
        public SelectionStatisticsPolicy StatisticsPolicy
        {
            get => _statisticsUIPolicy;
            set => _statisticsUIPolicy = value;
        }

        /// <summary>
        /// Which data to retrieve is needed to determine suffixes and prefixes
        /// </summary>
        public SelectionNameAndBrandPolicy NameAndBrandPolicy
        {
            get => _nameAndBrandPolicy;
            set => _nameAndBrandPolicy = value;
        }

        /// <summary>
        /// Incompatible Vehicle message policy
        /// </summary>
        public IncompatibleVehiclePolicy IncompatibleVehiclePolicy
        {
            get => _incompatibleVehiclePolicy;
            set => _incompatibleVehiclePolicy = value;
        }

        /// <summary>
        /// Incompatible Vehicle message
        /// </summary>
        public string IncompatibleVehicleText
        {
            get => _incompatibleVehicleText;
            set => _incompatibleVehicleText = value;
        }
        
        /// <summary>
        /// Incompatible Vehicle image
        /// </summary>
        public Sprite IncompatibleVehicleSprite
        {
            get => _incompatibleVehicleSprite;
            set => _incompatibleVehicleSprite = value;
        }


        /// <summary>
        /// Live Back button function
        /// </summary>
        public Func<bool> HandleBackFunction
        {
            get => _handleBackFunction;
            set => _handleBackFunction = value;
        }

        /// <summary>
        /// Should the structure (like paint room) currently attached to the current actor unattach with it? (should not be if we open an uimenu)
        /// </summary>
        public bool UnmergeActor
        {
            get => _unmergeActor;
            set => _unmergeActor = value;
        }

        #endregion


        #region Methods

        /// <summary>
        /// Refresh current mode
        /// </summary>
        public void RefreshMode()
        {
            _refreshFromDataEvent?.Invoke();
        }

        #endregion
    }
}
