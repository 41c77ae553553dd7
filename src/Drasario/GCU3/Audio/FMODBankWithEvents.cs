/*
 * Serializable pairing of an FMOD bank name with the GUIDs of the events it contains. The
 * properties return the stored fields, so the list handed out is the stored list, and editing it
 * changes this value.
 */
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;

namespace Drasario.GCU3.Audio
{
[System.Serializable]
public struct FMODBankWithEvents
{
    [SerializeField]
    [Tooltip("The name of the FMOD bank")]
    [BankRef]
    private string _bankName;
    [SerializeField]
    [Tooltip("List of GUIDs representing FMOD events contained in this bank")]
    private List<FMOD.GUID> _eventGuids;

    public string BankName => _bankName;
    public List<FMOD.GUID> EventGuids => _eventGuids;

    public FMODBankWithEvents(string bankName, List<FMOD.GUID> eventGuids)
    {
        _bankName = bankName;
        _eventGuids = eventGuids;
    }
}
}
