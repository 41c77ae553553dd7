/*
 * MonoBehaviour that measures frames per second from real time by counting frames in one-second
 * windows, and adds each finished count to a 30-entry ring buffer whose mean gives a running
 * average. OnGUI draws a box in the top-right corner showing the latest count, colored by
 * threshold, plus the average and the CPU and GPU frame times read from the static FrameTiming
 * properties.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.Graphics
{
	public class FPSCounter : MonoBehaviour
	{
		private FloatRingBuffer _averageFps = new FloatRingBuffer(30);
		private int _currentFps;
		private float _currentFrameTime;
		private float _lastFrameTime;
		private float _updateTime;
		private int _updateFrames;

		private void Start()
		{
			Application.targetFrameRate = 300;
		}

		private void Update()
		{
			// realtimeSinceStartup ignores Time.timeScale, so frames still count while time is
			// scaled; on the first frame _lastFrameTime is zero, so deltaTime is the whole time
			// since startup.
			float deltaTime = Time.realtimeSinceStartup - _lastFrameTime;
			_lastFrameTime = Time.realtimeSinceStartup;

			UpdateCurrentFps(deltaTime);
		}

		/// <summary>
		/// A gap above five seconds throws away the partial window instead of counting it, but it
		/// leaves the last FPS value and the average unchanged.
		/// </summary>
		private void UpdateCurrentFps(float deltaTime)
		{
			// Unpause reset
			if (deltaTime > 5.0f)
			{
				_currentFps = 0;
				_updateTime = 0;
				_updateFrames = 0;
				return;
			}

			_updateTime += deltaTime;
			_updateFrames += 1;
			_currentFrameTime = deltaTime;
			if (_updateTime >= 1.0f)
			{
				_currentFps = _updateFrames;
				// Subtracting one second rather than zeroing carries the overshoot forward, so a
				// window that ends at 1.02 s leaves 0.02 s toward the next one.
				_updateTime -= 1.0f;
				_updateFrames = 0;

				UpdateAverage(_currentFps);
			}
		}

		private void UpdateAverage(float fps)
		{
			_averageFps.Add(fps);
		}

		private void OnGUI()
		{
			const int EdgeX = 400;
			int X = Screen.width - EdgeX;
			GUI.Box(new Rect(X, 0, EdgeX, 250), "");

			var color = Color.green;
			// Below 20 is red, 20 to 24 is yellow and anything higher is green.
			if (_currentFps < 20)
				color = Color.red;
			else if (_currentFps < 25)
				color = Color.yellow;
			GUI.contentColor = color;
			GUI.color = color;

			float cpu = FrameTiming.CPUFrameTime; 
			float gpu = FrameTiming.GPUFrameTime;
			string text = $"<size=50>{_currentFps:F2} FPS</size>";
			GUI.Label(new Rect(X + 30, 30, 500, 200), text);
			GUI.contentColor = Color.white;
			GUI.color = Color.white;

			text = $"<size=30>Average: {_averageFps.Mean:F2} FPS\nCPU: {cpu:F2} ms\nGPU: {gpu:F2} ms</size>";
			GUI.Label(new Rect(X + 30, 100, 500, 200), text);
		}
	}
}
