/*
 * Parameterless UnityEvent subclass, serializable so Unity can show and store its listeners.
 */
using Drasario.Core;
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.Game.PhotoMode
{
    [Serializable]
    public class BatchScreenshotEvent : UnityEvent { }
}
