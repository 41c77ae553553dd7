/*
 * Maps input devices and layout names to sprite sheets configured through a list of
 * InputSpriteParameters. LoadSpriteSheet finds the first parameters entry whose layouts relate to
 * a layout name, starts an Addressables load of that entry's sheet, and caches the loader under
 * the name. TryGetSpriteSheet returns the sheet only once that load has finished, so callers load
 * first and poll. TryGetLayoutFromDevice resolves a device to a configured layout, first by exact
 * name or style match, then by layout inheritance.
 */
using Drasario.Common;
using Drasario.Core.AddressablesHelpers;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// The InputActionSpriteManager is a manager that allow to find back sprites associate to any input values (actions or control path)
    /// </summary>
    public sealed class InputActionSpriteManager : IGenericManager<InputActionSpriteManager>
    {
        /* ~Configurable~ */
        [SerializeField]
        private List<InputSpriteParameters> _inputSpriteParameters;

        /* Events */
        private Action<InputDevice> _refreshForDeviceRequestedEvent;
        public event Action<InputDevice> RefreshForDeviceRequested
        {
            add
            {
                // Removing before adding keeps a handler from being registered twice, so repeated
                // subscription still invokes it once per request.
                _refreshForDeviceRequestedEvent -= value;
                _refreshForDeviceRequestedEvent += value;
            }
            remove
            {
                _refreshForDeviceRequestedEvent -= value;
            }
        }

        /* Members */
        private AddressableLoaderDictionary<string, InputSpriteSheet> _inputSpriteSheetAddressables = new AddressableLoaderDictionary<string, InputSpriteSheet>(10);


        /* ~Methods~ */

        public void RequestRefreshForDevice(InputDevice device)
        {
            _refreshForDeviceRequestedEvent?.Invoke(device);
        }
        public bool TryGetSpriteSheet(string inputDeviceLayoutName, out InputSpriteSheet spriteSheet)
        {
            AddressableLoader<InputSpriteSheet> loadedSheet;
            // Returns false while the name was never loaded, while its load is still running, or
            // when the finished load produced no asset.
            if (_inputSpriteSheetAddressables.TryGetValue(inputDeviceLayoutName, out loadedSheet))
            {
                if (loadedSheet.LoadingHandle.IsDone)
                {
                    spriteSheet = loadedSheet.GetLoadedAsset();
                    return spriteSheet != null;
                }
            }
            spriteSheet = default;
            return false;
        }
        public AddressableLoader<InputSpriteSheet> LoadSpriteSheet(string inputDeviceLayoutName)
        {
            foreach (var inputParams in _inputSpriteParameters)
            {
                foreach (var deviceLayout in inputParams.InputDeviceLayouts)
                {
                    // Layout inheritance is matched in either direction, so requests for both a
                    // derived and a base layout find the entry; the first matching entry in list
                    // order wins.
                    if (InputSystem.IsFirstLayoutBasedOnSecond(inputDeviceLayoutName, deviceLayout.Name)
                        || InputSystem.IsFirstLayoutBasedOnSecond(deviceLayout.Name, inputDeviceLayoutName))
                    {
                        AddressableLoader<InputSpriteSheet> loadingInputSheet = null;
                        // The cache is keyed by the requested name, not by the sheet asset, so two
                        // names that match the same entry each get their own loader.
                        if (!_inputSpriteSheetAddressables.ContainsKey(inputDeviceLayoutName))
                        {
                            loadingInputSheet = new AddressableLoader<InputSpriteSheet>(inputParams.SpriteSheetAssetRef.AssetGUID);
                            _inputSpriteSheetAddressables.Add(inputDeviceLayoutName, loadingInputSheet);
                            loadingInputSheet.TryLoadAsset();
                        }
                        else
                        {
                            loadingInputSheet = _inputSpriteSheetAddressables.GetValueOrDefault(inputDeviceLayoutName);
                            // An entry whose handle is no longer valid is reloaded in place rather
                            // than replaced.
                            if (!loadingInputSheet.LoadingHandle.IsValid())
                            {
                                loadingInputSheet.TryLoadAsset();
                            }
                        }
                        return loadingInputSheet;
                    }
                }
            }
            // Null when no configured layout relates to the name; nothing is cached in that case.
            return null;
        }
        public void UnloadSpriteSheet(string inputDeviceLayoutName)
        {
            // Drops the cache entry only; a later LoadSpriteSheet for the same name creates a new
            // loader.
            _inputSpriteSheetAddressables.Remove(inputDeviceLayoutName);
        }

        public List<InputDeviceLayout> GetAllInputDeviceLayouts()
        {
            // Builds a new flat list on each call, in configuration order, and keeps duplicates
            // when a layout appears in several entries.
            List<InputDeviceLayout> allDeviceLayouts = new List<InputDeviceLayout>();
            foreach (var inputParams in _inputSpriteParameters)
            {
                foreach (var deviceLayout in inputParams.InputDeviceLayouts)
                {
                    allDeviceLayouts.Add(deviceLayout);
                }
            }
            return allDeviceLayouts;
        }

        public bool TryGetLayoutFromDevice(InputDevice inputDevice, out InputDeviceLayout layout)
        {
            // Exact matches are tried across all entries before any inheritance match, so an exact
            // entry later in the list beats an inherited one earlier in it.
            if (TryGetPerfectMatch(inputDevice, out layout))
            {
                return true;
            }

            if (TryGetApproximateMatch(inputDevice, out layout))
            {
                return true;
            }

            IDrasarioLogger.LogError<CoreTags.UI>($"Couldn't find a matching deviceLayout for inputDevice with layout {inputDevice.layout}", null);
            return false;
        }

        private bool TryGetPerfectMatch(InputDevice inputDevice, out InputDeviceLayout deviceLayout)
        {
            foreach (var inputParams in _inputSpriteParameters)
            {
                foreach (InputDeviceLayout inputSpriteParam in inputParams.InputDeviceLayouts)
                {
                    // Within each entry, every layout is checked against both the device's layout
                    // name and its input style string. A style match in an earlier entry therefore
                    // wins over an exact name match in a later one.
                    if (inputDevice.layout == inputSpriteParam.Name)
                    {
                        deviceLayout = inputSpriteParam;
                        return true;
                    }
                    else if (InputStyleParser.GetInputStyleFromDevice(inputDevice).ToString() == inputSpriteParam.Name)
                    {
                        deviceLayout = inputSpriteParam;
                        return true;
                    }
                }
            }
            deviceLayout = null;
            return false;
        }
        private bool TryGetApproximateMatch(InputDevice inputDevice, out InputDeviceLayout deviceLayout)
        {
            foreach (var inputParams in _inputSpriteParameters)
            {
                foreach (InputDeviceLayout inputSpriteParam in inputParams.InputDeviceLayouts)
                {
                    // Only one direction is checked here: the device's layout must derive from the
                    // configured one, unlike LoadSpriteSheet, which accepts both.
                    if (InputSystem.IsFirstLayoutBasedOnSecond(inputDevice.layout, inputSpriteParam.Name))
                    {
                        deviceLayout = inputSpriteParam;
                        return true;
                    }
                }
            }
            deviceLayout = null;
            return false;
        }
    }
}
