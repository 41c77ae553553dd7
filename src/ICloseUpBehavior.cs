/*
 * Base Unity component for behaviours that run during a camera close-up. StartCloseUp stores the
 * follower, enables the component and calls OnCloseUpStart. EndCloseUp calls OnCloseUpEnd, then
 * disables the component and drops the follower.
 */
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;

public abstract class ICloseUpBehavior : MonoBehaviour
{
	private CameraCloseUpTransformFollower _cameraCloseUpTransformFollower;

	/// <summary>
	/// Null whenever no close-up is running, since the follower is cleared on end and on destroy.
	/// </summary>
	public CameraCloseUp CameraCloseUp => _cameraCloseUpTransformFollower?.CameraCloseUp;

	public void StartCloseUp(CameraCloseUpTransformFollower cameraCloseUpTransformFollower)
	{
		_cameraCloseUpTransformFollower = cameraCloseUpTransformFollower;

		if (!enabled)
			enabled = true;

		OnCloseUpStart();
	}

	/// <summary>
	/// Does nothing when already disabled, so a second call skips OnCloseUpEnd; the hook runs
	/// before the follower is cleared so it can still read CameraCloseUp.
	/// </summary>
	public void EndCloseUp(bool forceClose = false)
	{
		if (!enabled)
			return;

		OnCloseUpEnd(forceClose);
		enabled = false;

		_cameraCloseUpTransformFollower = null;
	}

	protected virtual void OnCloseUpStart() { }

	protected virtual void OnCloseUpEnd(bool forceClose) { }

	protected virtual void OnDestroy()
	{
		_cameraCloseUpTransformFollower = null;
	}
}
