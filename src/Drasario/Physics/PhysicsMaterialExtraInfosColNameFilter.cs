/*
 * Serializable pairing of a list of name strings with one PhysicsMaterialExtraInfosTemplate. Both
 * are serialized fields that the inspector can edit, and the properties read them back.
 */
namespace Drasario.Physics {
  using System;
  using System.Collections.Generic;
  using UnityEngine;

  using Drasario.Common.Tools;
  using Drasario.Common;

  [Serializable]
  public class PhysicsMaterialExtraInfosColNameFilter {
    #region Variables

    [SerializeField] [Tooltip("Auto assign the PhysicsMaterial with name filtering")]
    private List<string> _nameFilter = new();

    [SerializeField] private PhysicsMaterialExtraInfosTemplate _physicsMaterialExtraInfosTemplate;

    #endregion

    public List<string> NameFilters => _nameFilter;
    public PhysicsMaterialExtraInfosTemplate PhysicsMaterialExtraInfosTemplate => _physicsMaterialExtraInfosTemplate;

    #region Methods

    /// <summary>
    /// Only the template is set here. The name list starts empty and is filled through NameFilters
    /// or by serialization.
    /// </summary>
    public PhysicsMaterialExtraInfosColNameFilter(PhysicsMaterialExtraInfosTemplate physicsMaterialExtraInfosTemplate) {
      _physicsMaterialExtraInfosTemplate = physicsMaterialExtraInfosTemplate;
    }

    #endregion
  }
}
