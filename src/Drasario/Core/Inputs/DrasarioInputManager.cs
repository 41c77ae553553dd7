using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Users;
using UnityEngine.LowLevel;
using Drasario.Common;

#if UNITY_EDITOR
using UnityEditor;
#endif

using Object = UnityEngine.Object;


namespace Drasario.Core.Inputs
{
    //=====================================================================================
    public sealed class DrasarioInputManager : IDrasarioInputManager
    {

        //-------------------------------------------------------------------------------------
    }
}
