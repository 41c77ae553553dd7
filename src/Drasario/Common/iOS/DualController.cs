/*
 * Gathers small shared definitions used across the common code. These include a thermal state
 * query and delegate sets for raw and NativeArray memory allocation. They also include async
 * operation signatures and status, axis, easing and damper enums, debug menu page and widget
 * contracts, and the pieces of the Dtd binary serialization system: conversion, set and versioning
 * interfaces, type flags, per-instance and per-field delegates, and reference records.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.Common.iOS
{
    public static class iOSThermalState
    {
        public static ThermalState GetCurrentThermalState()
        {
            // The result is Unknown on every call, whatever the device state.
            return ThermalState.Unknown;
        }
    }
}

namespace Drasario.Common
{
    public struct AllocationCallbacks
    {
        /// <summary>
        /// Pairs a raw-pointer allocate and free with a NativeArray allocate and free, so a caller
        /// can supply whichever form its memory uses.
        /// </summary>
        public Allocation allocation;
        public AllocationAsNativeArray allocationAsNativeArray;
        public Free free;
        public FreeFromNativeArray freeFromNativeArray;

        public unsafe delegate void* Allocation(int size);
        public delegate Unity.Collections.NativeArray<byte> AllocationAsNativeArray(int size);
        public unsafe delegate void Free(void* address);
        public delegate void FreeFromNativeArray(Unity.Collections.NativeArray<byte> array);
    }
	
	/// <summary>
	/// Returning an IEnumerator lets the delegate act as a coroutine body over an async operation.
	/// </summary>
	public delegate System.Collections.IEnumerator AsyncOperationDelegate(IAsyncOperation operation);
    public delegate void AsyncOperationEvent(IAsyncOperation operation);
    
    public enum AsyncResourceStatus
    {
        NotLoaded, Loaded, Loading, LoadingFailed,
    }
}


namespace Drasario.Common
{
    public enum Axis
    {
        /// <summary>
        /// Count is 3, the number of real axes, and X, Y and Z alias Lateral, Vertical and
        /// Longitudinal with the values 0, 1 and 2.
        /// </summary>
        Lateral, Vertical, Longitudinal, Count,
        X = Lateral, Y = Vertical, Z = Longitudinal
    }
    
    public enum EasingType
    {
        Step, Linear, Sine, Quadratic, Cubic, Quartic, Quintic, Bounce, Elastic
    }


    /// <summary>
    /// Each value is a separate bit, so flags combine: AccelerationClamped | VelocityClamped is
    /// 0x5.
    /// </summary>
    [System.Flags]
    public enum DamperFlag
    {
        AccelerationClamped         = 0x1,
        VelocityControlled          = 0x2,
        VelocityClamped             = 0x4,
    }


    /// <summary>
    /// Each Add method returns a widget handle that is later passed to the matching Remove;
    /// QualityManagerDebugHandler builds its dropdowns through AddDropDown.
    /// </summary>
    public interface IDebugMenuPage : System.IComparable<IDebugMenuPage>
    {
        string Name { get; }    
        void Init(string name, DebugMenuWidgetsCollection widgets);
        
        IDebugMenuVariable AddVariable(string label, object variable, ObjectRefreshDelegate refreshData = null);
        void RemoveVariable(IDebugMenuVariable variable);

        IDebugMenuButton AddButton(string label, System.Action onClick);
        void RemoveButton(IDebugMenuButton button);
        
        IDebugMenuInputField AddInputField(string label, System.Action<string> onValueChanged);
        void RemoveInputField(IDebugMenuInputField inputField);

        IDebugMenuDropDown AddDropDown(string label, System.Collections.Generic.List<string> values);
        void RemoveDropDown(IDebugMenuDropDown dropDown);

        IDebugMenuToggle AddToggle(string label);
        void RemoveToggle(IDebugMenuToggle toggle);

        IDebugMenuLog AddLog(string label);
        void RemoveLog(IDebugMenuLog log);

        bool HasWidget(string label);
        void RemoveWidget(string label);

        void Show();
        void Hide();
    }

    public interface IDebugMenuWidget
    {
        string Label { get; }
        /// <summary>
        /// QualityManagerDebugHandler reads this object to find the Image used as its indicator.
        /// </summary>
        GameObject gameObject { get; }
    }
}


namespace Drasario.Common
{
    public interface IDeletable
    {
        void Delete();
    }
    // BinaryConverter provides callback, on data read or write, which allows to processe data before saving it on disk, or to reconstruct some extra data on reading
    public interface IDtdFormerlyTypedAsConverter
    {
        object Convert(object deserializedObject);
    }

    // Implemented by structures that can be used as sets in the serilization system
    public interface IDtdHashSet
    {
        int Count { get; }
        bool Add(object item);
        void Clear();
        System.Collections.IEnumerator GetEnumerator();
    }

    public interface IDtdVersionable
    {
        /// <summary>
        /// OnAfterDeserialize receives the stored version number so that the implementer can adapt
        /// data read from an older layout.
        /// </summary>
        void OnBeforeSerialize();
        void OnAfterDeserialize(int version);
    }

    /// <summary>
    /// Each flag is a single bit, so one type can carry several: Generic | ValueType is 4 | 32 =
    /// 36.
    /// </summary>
    [System.Flags]
    public enum DtdTypeFlags
    {
        None            = 0,            // no flags
        Primitive       = 1 << 0,       // a primitive type
        Interface       = 1 << 1,       // a (root) interface
        Generic         = 1 << 2,       // generic instance
        GenericDefinition = 1 << 3,     // generic definition
        GenericParameter = 1 << 4,      // a generic parameter
        ValueType       = 1 << 5,       // a value type
        Enum            = 1 << 6,       // an enumeration type
        String          = 1 << 7,       // a string
        Serializable    = 1 << 8        // support of the Serializable interface
    }

    public delegate object DtdCreateInstance(DtdType type);
    /// <summary>
    /// The data is passed by ref, so a reader may replace the instance it was given.
    /// </summary>
    public delegate void DtdReadInstance(DtdBinaryReader stream, DtdType type, ref object data);
    public delegate void DtdSkipInstance(DtdBinaryReader stream, DtdType type);
    public delegate bool DtdEqualsInstance(object data, object other);
    public delegate void DtdWriteInstance(DtdBinaryWriter stream, DtdType type, object data);
    public delegate void DtdReadField(DtdBinaryReader stream, DtdField field, ref object container);
    public delegate void DtdWriteField(DtdBinaryWriter stream, DtdField field, object container);

    /// <summary>
    /// Bundles a reference's type, its data and the reader used to fill it.
    /// </summary>
    public struct DtdReadReferenceData
    {
        public DtdType type;
        public object data;
        public DtdReadInstance reader;
    }
    public struct DtdWriteReferenceData
    {
        public DtdType type;
        public object data;
    }
}
