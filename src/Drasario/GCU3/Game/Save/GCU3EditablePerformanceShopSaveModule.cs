/*
 * Keeps one editable performance shop save object, stored under the Japan country id, and reads
 * and writes it through the base module's serializer under its own file name. TryInit must run
 * first, because it builds the data object that TryNew, TryLoad and TrySave all dereference.
 * TryNew resets that object to its defaults and writes it out at once. Delete drops both fields,
 * so another TryInit is needed before the module is used again.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Game;
using Drasario.Game.Save;
using Drasario.GCU3.Catalogs;

namespace Drasario.GCU3.Game.Save
{
  public sealed class GCU3EditablePerformanceShopSaveModule : ISaveModule<GCU3PerformanceShopSaveModuleSettings>
  {
    public GCU3EditablePerformanceShopSaveModule(in ISaveStrategy strategy, in GCU3PerformanceShopSaveModuleSettings settings) : base(in strategy, in settings, SAVE_FILE_NAME) { }

    public GCU3PerformanceShopSaveData PerfShopSaveData
    {
      get => _perfShopSaveData;
    }
    
    /// <summary>
    /// The single entry here points at the same object as PerfShopSaveData, so a change made
    /// through either one is seen by both.
    /// </summary>
    public IReadOnlyDictionary<UniqueId, GCU3PerformanceShopSaveData> PerformanceShopSaveDataByCountryId
    {
      get => _performanceShopSaveDataByCountryId;
    }
    
    #region Public Methods

    public override void Delete()
    {
      _perfShopSaveData = null;

      if (_performanceShopSaveDataByCountryId != null)
      {
        _performanceShopSaveDataByCountryId.Clear();
        _performanceShopSaveDataByCountryId = null;
      }
      
      base.Delete();
    }

    public override async Task<bool> TryInit()
    {
      var isValid = await base.TryInit();

      // This runs even when the base init fails, and the caller still gets back the base result.
      _perfShopSaveData = new GCU3PerformanceShopSaveData(Settings.DefaultJapanPerformanceShopGridSettings);
      _performanceShopSaveDataByCountryId = new Dictionary<UniqueId, GCU3PerformanceShopSaveData>();
      
      var countryCatalogConfiguration = DatabaseManager.Instance.GetCatalog<CountryCatalog>().Data.Configuration;
      _performanceShopSaveDataByCountryId.Add(countryCatalogConfiguration.JapanCountryDescriptionUid, _perfShopSaveData);

      return isValid;
    }
    
    public override async Task<bool> TryNew()
    {
      var isValid = await base.TryNew();
      
      // The save below happens only when both the base step and the data reset succeeded.
      isValid &= _perfShopSaveData.TryNew(Settings.DefaultJapanPerformanceShopGridSettings, Settings.JapanPerformanceShopPermissionFlags);

      if (isValid)
      {
        var trySave = await TrySave();
      
        isValid &= trySave;
      }

      return isValid;
    }
    
    public override async Task<bool> TryLoad()
    {
      var trySave = await base.TryLoad();

      if (trySave == false)
      {
        IDrasarioLogger.Log<GameTags.Save>($"Base failed to load, Strategy is {Strategy}; Settings are {Settings}");
        return false;
      }
      
      // Decodes into the object built by TryInit rather than a new one, so the dictionary entry
      // keeps pointing at the loaded data.
      return await _serializer.TryDecode(_perfShopSaveData, SAVE_FILE_NAME);
    }
    
    public override void Unload()
    {
      base.Unload();

      // After Delete the field is null, so only the base unload runs.
      _perfShopSaveData?.Reset();
    }

    public override async Task<bool> TrySave()
    {
      var trySave = await base.TrySave();

      // A failed base save stops here, so nothing is encoded for this module.
      if (trySave == false)
      {
        IDrasarioLogger.Log<GameTags.Save>($"Base failed to save, Strategy is {Strategy}; Settings are {Settings}");
        return false;
      }
      
      return await _serializer.TryEncode(_perfShopSaveData, SAVE_FILE_NAME);
    }

    #endregion

    #region Private attributes

    private const string SAVE_FILE_NAME = "EditablePerfShop";

    private GCU3PerformanceShopSaveData _perfShopSaveData;
    private Dictionary<UniqueId, GCU3PerformanceShopSaveData> _performanceShopSaveDataByCountryId;

    #endregion
  }
}
