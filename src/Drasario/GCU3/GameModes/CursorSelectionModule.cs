/*
 * Tracks which component of a given type the cursor is aiming at and raises OnTargetSelected
 * whenever that component changes. At game mode start it takes its cursor from the camera handler
 * module's current free-roam camera, and it moves its subscription to the new camera's cursor on
 * each camera switch. Stop and Delete unhook the cursor; Delete also drops the subscribers and the
 * current target.
 */
using Drasario.GCU3.Game;
namespace Drasario.GCU3.GameModes
{
  using System;

  using UnityEngine;

  using Drasario.Core;
  using Drasario.Core.Game;
  using Drasario.GCU3.UI;

  public class CursorSelectionModule<t_gameObjectComponentTarget> : IGameModeModule
   where t_gameObjectComponentTarget : MonoBehaviour
  {
    private t_gameObjectComponentTarget _currentTargetSelected;
    public t_gameObjectComponentTarget CurrentTargetSelected { get { return _currentTargetSelected; } }

    protected ICursor _cursor;
    public ICursor Cursor { get { return _cursor; } }

    private Action<t_gameObjectComponentTarget> _targetSelectedEvent;
    /// <summary>
    /// The add accessor removes before it adds, so the same handler is never stored twice.
    /// </summary>
    public event Action<t_gameObjectComponentTarget> OnTargetSelected
    {
      add
      {
        _targetSelectedEvent -= value;
        _targetSelectedEvent += value; 
      }

      remove 
      {
        _targetSelectedEvent -= value;
      }
    }

    public CursorSelectionModule(IGameMode gameMode) : base(gameMode) { }

    #region garbage collection
    public override void Delete()
    {
      _targetSelectedEvent = null;
      _currentTargetSelected = null;

      if(_cursor != null)
      {
        _cursor.MustUpdateSelection -= OnCursorSelectionUpdated;
        _cursor = null;
      }

      base.Delete();
    }
    #endregion

    #region life cycle
    public override void OnGameModeStart()
    {
      base.OnGameModeStart();

      // Without a CameraHandlerModule the cursor stays null and no selection events are ever
      // raised.
      if (GameMode.TryGetFirstModuleOfType(out CameraHandlerModule cameraHandlerModule) == true)
      {
        _cursor = cameraHandlerModule.PrefabInstance.CurrentFreeRoamCamera.Cursor;
        _cursor.MustUpdateSelection += OnCursorSelectionUpdated;
        cameraHandlerModule.PrefabInstance.CameraSwitched += OnCameraSwitched;
      }
    }

    public override void OnGameModeStop()
    {
      if(_cursor != null)
      {
        _cursor.MustUpdateSelection -= OnCursorSelectionUpdated;
        _cursor = null;
      }

      base.OnGameModeStop();
    }
    #endregion

    #region events
    private void OnCursorSelectionUpdated()
    {
      t_gameObjectComponentTarget selectedComp = CursorNavigatorHelper.GetComponentAimedAt<t_gameObjectComponentTarget>(_cursor);
      // Fires only on a change, so repeated cursor updates over the same target raise nothing.
      if (selectedComp != _currentTargetSelected)
      {
        _currentTargetSelected = selectedComp;
        _targetSelectedEvent?.Invoke(_currentTargetSelected);
      }
    }

    /// <summary>
    /// Unhooks the old cursor, then hooks the cursor of the camera that is now active; the current
    /// target is kept until the next update.
    /// </summary>
    private void OnCameraSwitched(ClubCamera clubCamera)
    {
      if (_cursor != null)
      {
        _cursor.MustUpdateSelection -= OnCursorSelectionUpdated;
        _cursor = null;
      }

      _cursor = clubCamera.Cursor;
      _cursor.MustUpdateSelection += OnCursorSelectionUpdated;
    }
    #endregion
  }
}
