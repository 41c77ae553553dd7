namespace Drasario.GCU3.Game.PerformanceShop
{
    using System;
    using Drasario.Common;
    using Drasario.Core;
    using Drasario.Core.FileSystem;
    using Drasario.UI;
    using UnityEngine;

#if UNITY_EDITOR
    using UnityEditor;
#endif

    /// <summary>
    /// Sequence in charge of theme edition
    /// </summary>
    [AddComponentMenu("")]
    public class ThemeEditionSequence : IPerformanceShopSequence
    {
        #region Events

        /// <summary>
        /// Event called when the previewed theme has changed
        /// </summary>
        private Action<ThemeDescription> _displayedThemeChangedEvent = null;

        /// <summary>
        /// Event called when the previewed theme has changed
        /// </summary>
        public event Action<ThemeDescription> DisplayedThemeChanged
        {
            add
            {
                _displayedThemeChangedEvent += value;
            }
            
            remove
            {
                _displayedThemeChangedEvent -= value;
            }
        }
        #endregion


        #region Variables (serializable usable without instance of this class)

        /// <summary>
        /// Camera targeting the Virtual Paint Room
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private Camera _editionCamera = null;

        /// <summary>
        /// Parent of the previewed theme
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private Transform _previewThemeParent = null;
        #endregion

        #region Variables (serializable usable only by an instance of this class)

        /// <summary>
        /// Template path of the theme edition ui bundle
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private string _themeEditionUIBundlePath = "GUI/Prefabs/PerformanceShop/";

        /// <summary>
        /// Color of the edition button in the header when toggled
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private Color _headerEditionButtonToggledColor = Color.blue;

        #endregion

        #region Variables (private)

#pragma warning disable CA1805
        /// <summary>
        /// The theme that is currently displayed on screen.
        /// </summary>
        private ThemeDescription _currentShopTheme = null;
#pragma warning restore CA1805

        /// <summary>
        /// Optionnal theme displayed instead of the current theme
        /// </summary>
        private ThemeDescription _previewedTheme = null;

        /// <summary>
        /// Theme walls model uses for preview purpose
        /// </summary>
        private GameObject _wallsPreviewObject = null;

        /// <summary>
        /// Reference to the walls preview object bundle
        /// </summary>
        private IAsyncRef _wallsPreviewObjectBundleRef = null;

        /// <summary>
        /// Is the edition camera used
        /// </summary>
        private bool _editionCameraUsed = false;

        /// <summary>
        /// Used when the player is validating a theme and we must wait the theme to be changed on the server
        /// </summary>
        private bool _waitForShopChangeReturn = false;

        /// <summary>
        /// Operations allowing to instantiate the theme that the player wants to show
        /// </summary>
        private InstantiateThemeOperation _loadThemeOperation = null;

        #endregion

        #region Properties

        /// <summary>
        /// Camera targeting the Virtual Paint Room
        /// </summary>
        public Camera EditionCamera
        {
            get => _editionCamera;
            set => _editionCamera = value;
        }

        /// <summary>
        /// Parent of the previewed theme
        /// </summary>
        public Transform PreviewThemeParent
        {
            get => _previewThemeParent;
            set => _previewThemeParent = value;
        }

        /// <summary>
        /// Template path of the theme edition ui bundle
        /// </summary>
        public string ThemeEditionUIBundlePath
        {
            get => _themeEditionUIBundlePath;
            set => _themeEditionUIBundlePath = value;
        }

        /// <summary>
        /// Color of the edition button in the header when toggled
        /// </summary>
        public Color HeaderEditionButtonToggledColor
        {
            get => _headerEditionButtonToggledColor;
            set => _headerEditionButtonToggledColor = value;
        }

        #endregion

        #region Inherit API

        /// <summary>
        /// Called when the sequence is destroyed via Destroy() method
        /// </summary>
        protected override void OnDestroy()
        {
            _editionCamera = null;
            _previewThemeParent = null;

            if (_wallsPreviewObjectBundleRef != null)
            {
                _wallsPreviewObjectBundleRef.Unref();
                _wallsPreviewObjectBundleRef = null;
            }

            if (_wallsPreviewObject != null)
            {
                UnityEngine.Object.Destroy(_wallsPreviewObject);
                _wallsPreviewObject = null;
            }

            _currentShopTheme = null;
            _previewedTheme = null;
            
            base.OnDestroy();
        }


        /// <summary>
        /// Called by the performance shop on change sequence native
        /// </summary>
        public override void StartSequence()
        {
            base.StartSequence();

            if (EditionCamera != null)
            {
                _editionCameraUsed = true;
            }

            Shop.BuildUI.ForceOpen();

            // Bind events
            Shop.BuildUI.TabVisibilityChanged += OnTabVisibilityChanged;
            Shop.BuildUI.ThemesContent.ThemeValidated += OnValidated;
            Shop.BuildUI.ThemesContent.PreviewedThemeChanged += OnPreviewedThemeChanged;

            _currentShopTheme = BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<StructureCatalog>().FindThemeDescription(Shop.PerformanceShopSaveData.ThemeUId);
        }


        /// <summary>
        /// Called by the performance shop on change sequence native
        /// </summary>
        public override void StopSequence()
        {
            if (_loadThemeOperation != null && !_loadThemeOperation.IsDone)
            {
                _loadThemeOperation.CancelInstanciation();
                _loadThemeOperation = null;
            }

            OnThemeInstantiated(null);

            // Unbind events
            Shop.BuildUI.TabVisibilityChanged -= OnTabVisibilityChanged;
            Shop.BuildUI.ThemesContent.ThemeValidated -= OnValidated;
            Shop.BuildUI.ThemesContent.PreviewedThemeChanged -= OnPreviewedThemeChanged;

            _currentShopTheme = null;
            _previewedTheme = null;
            _editionCameraUsed = false;
            _waitForShopChangeReturn = false;

            base.StopSequence();
        }
        #endregion


        #region Methods

        /// <summary>
        /// Change the preview theme
        /// </summary>
        /// <param name="theme">The description of the theme to preview</param>
        private void ChangePreviewedTheme(ThemeDescription theme)
        {
            // Don't spawn many times the same theme
            if (_previewedTheme == theme)
            {
                return;
            }

            _previewedTheme = theme;

            // Cancel the currently loading theme
            if (_loadThemeOperation != null && !_loadThemeOperation.IsDone)
            {
                _loadThemeOperation.Instantiated -= OnThemeInstantiated;
                _loadThemeOperation.CancelInstanciation();
                _loadThemeOperation = null;
            }

            if (_previewedTheme != null && _previewedTheme != _currentShopTheme)
            {
                _loadThemeOperation = new InstantiateThemeOperation(_previewedTheme);
                _loadThemeOperation.Instantiated += OnThemeInstantiated;
                _loadThemeOperation.Execute();
            }
            else
            {
                OnThemeInstantiated(null);
            }
        }

        /// <summary>
        /// Called when a tab visibility is toggled
        /// </summary>
        private void OnTabVisibilityChanged(UIBuildMenu.Tab tab, bool toggled)
        {
            if ((tab == UIBuildMenu.Tab.Themes) != toggled)
            {
                SelfPopSequence();
            }
        }

        /// <summary>
        /// Trigger when the valid button is pressed
        /// </summary>
        private void OnValidated(ThemeDescription theme)
        {
            if (!_waitForShopChangeReturn)
            {
               _waitForShopChangeReturn = true;
                Shop.ChangeTheme(theme, OnShopThemeChanged);
            }
        }

        /// <summary>
        /// Event called when the previewed theme has changed
        /// </summary>
        private void OnPreviewedThemeChanged(ThemeDescription theme)
        {
            ChangePreviewedTheme(theme);
        }

        /// <summary>
        /// Event called when the shop theme has benn changed
        /// </summary>
        private void OnShopThemeChanged(bool success)
        {
            _waitForShopChangeReturn = false;
            _currentShopTheme = BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<StructureCatalog>().FindThemeDescription(Shop.PerformanceShopSaveData.ThemeUId);
        }

        /// <summary>
        /// Event called when the previewed theme has been instantiated
        /// </summary>
        private void OnThemeInstantiated(IAsyncRef themeBundleRef)
        {
            if(_wallsPreviewObject != null)
            {
                UnityEngine.Object.Destroy(_wallsPreviewObject);
                _wallsPreviewObject = null;
            }

            if (_wallsPreviewObjectBundleRef != null)
            {
                _wallsPreviewObjectBundleRef.Unref();
            }
            _wallsPreviewObjectBundleRef = themeBundleRef;

            if (_wallsPreviewObjectBundleRef != null && _wallsPreviewObjectBundleRef.Asset != null)
            {
                _wallsPreviewObject = _wallsPreviewObjectBundleRef.InstantiateAsset<GameObject>();
            }

            ThemeDescription displayedTheme = null;

            if (_wallsPreviewObject != null)
            {
                // Force have the wall preview visible
                Shop.CurrentTheme.SetActive(false);
                _wallsPreviewObject.transform.SetParent(PreviewThemeParent, false);
                displayedTheme = _previewedTheme;
            }
            else
            {
                Shop.CurrentTheme.SetActive(true);
                displayedTheme = BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<StructureCatalog>().FindThemeDescription(Shop.PerformanceShopSaveData.ThemeUId);
            }

            // Either previewed theme or theme saved in shop save
            Shop.ChangeAllFloors(displayedTheme.FloorDescription, false);

            if (_loadThemeOperation != null && !_loadThemeOperation.IsDone)
            {
                _loadThemeOperation.Instantiated -= OnThemeInstantiated;
                _loadThemeOperation = null;
            }

            _displayedThemeChangedEvent?.Invoke(displayedTheme);
        }


        #endregion
    }
}
