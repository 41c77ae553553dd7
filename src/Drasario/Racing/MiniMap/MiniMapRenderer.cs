/*
 * Renders a minimap for one vehicle actor into a render texture that a RawImage displays.
 * Initialize stores the actor once and builds the texture, the command buffer and every component.
 * While the minimap is enabled, Render runs on the pipeline's begin-frame event and fills one
 * command buffer per frame. It queues the camera, the world, the optional components, the player
 * quad and the post-update calls in that order, then executes the buffer. The texture follows the
 * RawImage's on-screen size, and OnDestroy releases the components and the texture.
 */
namespace Drasario.Racing.MiniMap
{
#region Using Directives

using System.Collections.Generic;
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Race.UI;
using Drasario.Racing.Racer;

using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

#endregion

	/// <summary>
	/// Describes the minimap render for the game
	/// </summary>
	[RequireComponent(typeof(RawImage))]
	public class MiniMapRenderer : MonoBehaviour, IRacerViewComponent
	{
		/// <summary>
		/// The different valid modes of the minimap
		/// </summary>
		public enum MiniMapMode
		{
			/// <summary>
			/// Don't render the 3D correctly and set the Z scale to 0
			/// </summary>
			TwoDimension,

			/// <summary>
			/// Render the 3D correctly but keep a flat representation
			/// </summary>
			FlatThreeDimension,

			/// <summary>
			/// Renders the 3D correctly
			/// </summary>
			ThreeDimension
		}

		/// <summary>
		/// Property ids are computed once when the type is initialized, so later lookups skip the
		/// string.
		/// </summary>
		public static class Uniforms
		{
			public static int PlayerDistanceProperty = Shader.PropertyToID("_MapPlayerDistance");
		}

		[Header("General configuration")]
		[SerializeField]
		private RawImage _rawImage;

		[SerializeField]
		private MiniMapMode _mode = MiniMapMode.FlatThreeDimension;

		[Header("Components")]
		[SerializeField]
		private MiniMapCamera _camera;

		[SerializeField]
		private MiniMapPlayerRenderer _playerRenderer;

		/// <summary>
		/// Optional components receive Initialize, UpdateComponent, PostUpdateComponent and Release
		/// in list order.
		/// </summary>
		[SerializeField]
		private List<IMiniMapComponent> _optionalComponents = new List<IMiniMapComponent>();

		[SerializeField]
		private IMiniMapWorldRenderer _worldRenderer;

		/// <summary>
		/// Reused buffer for the RawImage's four world corners, so the size check allocates nothing
		/// each frame.
		/// </summary>
		private readonly Vector3[] _cornersCache = new Vector3[4];
		private bool _isInitialized;
		private RenderTexture _renderTexture;
		private IVehicleActor _displayedAcor;
		private CommandBuffer _commandBuffer;
		/// <summary>
		/// Frame number of the last render, so the map is drawn at most once per frame.
		/// </summary>
		private int _renderedFrameCount;

		public RenderTexture RenderTexture => _renderTexture;
		public IVehicleActor DisplayedActor => _displayedAcor;
		public MiniMapMode Mode => _mode;

		public void Initialize(RacerView racerView)
		{
			Initialize(racerView.Racer.VehicleActor);
		}

		public void Initialize(IVehicleActor vehicleActor)
		{
			// Only the first call takes effect, and later calls with another actor are ignored. If
			// InitializeMiniMap stops on a missing RawImage, the flag stays false and a later call
			// tries again.
			if(!_isInitialized)
			{
				_displayedAcor = vehicleActor;
				InitializeMiniMap();
			}
		}

		private void OnDestroy()
		{
			// Teardown runs only after initialization has finished, because before that no
			// components or texture were set up.
			if(_isInitialized)
			{
				foreach(IMiniMapComponent optionalComponent in _optionalComponents)
				{
					optionalComponent.Release();
				}

				_optionalComponents.Clear();
				_renderTexture.Release();
				_renderTexture = null;
				_commandBuffer = null;
				_displayedAcor = null;
				_camera.Release();
				_camera = null;
				_playerRenderer.Release();
				_playerRenderer = null;
				_worldRenderer.Release();
				_worldRenderer = null;
				_rawImage = null;
				_isInitialized = false;
			}
		}

		private void OnEnable()
		{
			// Subscribing in OnEnable and unsubscribing in OnDisable means a disabled or destroyed
			// minimap gets no callbacks.
			RenderPipelineManager.beginFrameRendering += Render;
		}

		private void OnDisable()
		{
			RenderPipelineManager.beginFrameRendering -= Render;
		}

		private void Render(ScriptableRenderContext context, Camera[] cameras)
		{
			// only render once per frame, BeginFrameRendering is called once per camera...
			if(!_isInitialized || _renderedFrameCount == Time.renderedFrameCount)
			{
				return;
			}
			_renderedFrameCount = Time.renderedFrameCount;

			Vector2Int size = GetRawImageFinalResolution();

			// When the RawImage's size changes, the camera is detached from the old texture before
			// it is released and then attached to the new one.
			if(_renderTexture.width != size.x || _renderTexture.height != size.y)
			{
				// Update the render target with a new size
				_camera.SetTargetTexture(null);
				InitializeRenderTarget(size.x, size.y);
				_camera.SetTargetTexture(_renderTexture);
			}

			_commandBuffer.SetRenderTarget(_renderTexture);
			// Color and depth are cleared to fully transparent black, so each frame starts with an
			// empty texture.
			_commandBuffer.ClearRenderTarget(true, true, new Color(0, 0, 0, 0));

			// Update camera settings
			_camera.UpdateComponent(_commandBuffer);

			// Update world renderer
			_worldRenderer.UpdateComponent(_commandBuffer);

			// Update optional renderers
			foreach(IMiniMapComponent optionalComponent in _optionalComponents)
			{
				optionalComponent.UpdateComponent(_commandBuffer);
			}

			// Update player renderer
			_playerRenderer.UpdateComponent(_commandBuffer);

			// Post update component
			foreach(IMiniMapComponent optionalComponent in _optionalComponents)
			{
				// Post-update runs only after the player quad has been queued.
				optionalComponent.PostUpdateComponent(_commandBuffer);
			}

			// Execute command buffer
			context.ExecuteCommandBuffer(_commandBuffer);
			// Clearing after execution empties the buffer for the next frame's commands.
			_commandBuffer.Clear();
		}

		private void InitializeRenderTarget(int width, int height)
		{
			if(_renderTexture != null)
			{
				_renderTexture.Release();
			}
			// 24-bit depth and 4x MSAA; with bindTextureMS false the texture is resolved before it
			// is sampled.
			_renderTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
			{
				name = "Minimap RT of " + _displayedAcor.name,
				antiAliasing = 4,
				bindTextureMS = false
			};
			_renderTexture.Create();
			// Pointing the RawImage at the new texture keeps the UI showing the current target
			// after a resize.
			_rawImage.texture = _renderTexture;
		}

		private void InitializeMiniMap()
		{
			// Check that raw image is referenced
			if(_rawImage == null)
			{
				IDrasarioLogger.LogError<RacingTags.RacerView>("Raw image can't be null!", null);
				return;
			}

			Vector2Int renderRect = GetRawImageFinalResolution();

			// Initialize render target
			InitializeRenderTarget(renderRect.x, renderRect.y);

			// Initialize command buffer
			_commandBuffer = new CommandBuffer();
			
			// Initialize renderers
			_worldRenderer.Initialize(this);
			_playerRenderer.Initialize(this);
			_camera.Initialize(this);
			foreach(IMiniMapComponent optionalComponent in _optionalComponents)
			{
				optionalComponent.Initialize(this);
			}

			_commandBuffer.SetRenderTarget(_renderTexture);
			_commandBuffer.ClearRenderTarget(true, true, new Color(0, 0, 0, 0));

			// The first clear runs at once through Graphics instead of a render context, so the
			// texture starts empty before the first Render.
			Graphics.ExecuteCommandBuffer(_commandBuffer);
			_commandBuffer.Clear();

			// The RawImage is shown only once it has a cleared texture to display.
			_rawImage.enabled = true;

			_isInitialized = true;
		}

		private Vector2Int GetRawImageFinalResolution()
		{
			_rawImage.rectTransform.GetWorldCorners(_cornersCache);
			// Width and height are the absolute distances between the bottom-left and top-right
			// world corners, rounded up. Corners at x 10.2 and 210.7 give a width of 201.
			return new Vector2Int(Mathf.CeilToInt(Mathf.Abs(_cornersCache[0].x - _cornersCache[2].x)), Mathf.CeilToInt(Mathf.Abs(_cornersCache[0].y - _cornersCache[2].y)));
		}
	}
}
