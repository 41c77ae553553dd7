/*
 * Serializable reference to a physics material by GUID. The GUID is stored as text in _materialRef
 * and parsed on first read into a cached Guid.
 */
namespace Drasario.Physics {
  using System;
  using UnityEngine;

  using Drasario.Common;

  [Serializable]
  [UseVisualElements]
  public class PhysicsMaterialExtraInfosReference {
    #region Fields

    [SerializeField][PhysicsMaterialGuid] private string _materialRef = string.Empty;

    private Guid    _materialGuid = Guid.Empty;

    #endregion

    #region Properties

    public Guid MaterialGuid {
      get {
        //Cache the Guid if might be useful
        if(_materialGuid == Guid.Empty && !string.IsNullOrEmpty(_materialRef)) {
          // When parsing fails, TryParse leaves the cache at Guid.Empty, so text that cannot be
          // parsed is retried on every access and reads as empty.
          Guid.TryParse(_materialRef,out _materialGuid);
        }
        return _materialGuid;
      }
    }

    #endregion

    #region Constructor

    /// <summary>
    /// Only the text is stored here; the cache stays empty until MaterialGuid is first read.
    /// </summary>
    public PhysicsMaterialExtraInfosReference(Guid materialGuid) {
      _materialRef = materialGuid.ToString( );
    }

    public PhysicsMaterialExtraInfosReference() {
      _materialGuid = Guid.Empty;
      _materialRef = string.Empty;
    }

    #endregion

    #region Methods

    /// <summary>
    /// True when the text is empty or cannot be parsed as a GUID.
    /// </summary>
    public bool IsEmpty() => MaterialGuid == Guid.Empty;

    /// <summary>
    /// Both the cached GUID and _materialRef are cleared, so the reference reads as empty.
    /// </summary>
    public void Delete() {
      _materialGuid = Guid.Empty;
      _materialRef = string.Empty;
    }

    #endregion

  }
}
