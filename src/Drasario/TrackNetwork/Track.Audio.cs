/*
 * Manages per-block audio sources on a track: pooled instances of a model's asset are placed on
 * blocks, kept a minimum distance apart, and played only around the block nearest the camera.
 * Awake sizes two parallel per-block lists, holding the sources and the pool each came from, to
 * the block count at that moment. It also subscribes to block uninstall so that the sources go
 * back to their pools. Each frame, Update starts the sources of the nearest block and its previous
 * and next blocks when the race status is Play, stops the ones left behind, and drives mixer
 * parameters from vehicle speed.
 */
using UnityEngine;
using UnityEngine.Audio;
using System.Collections.Generic;
using Drasario.RoadGraph;
using Drasario.Common;
using Drasario.TrackCommon;

namespace Drasario.TrackNetwork
{
    [AddComponentMenu("TrackNetwork/TrackAudioManager(TrackNetwork)")]
    public class TrackAudioManager : TrackPartComponent
    {
        #region Const.

        /// <summary>
        /// Initial capacity of each per-block list and the size passed to each new pool.
        /// </summary>
        private static readonly int DefaultPoolSize = 40;

        #endregion

        #region Fields.

        /// <summary>
        /// A value of -1 means there is no nearest block yet, so the first Update with a valid
        /// index only starts sources.
        /// </summary>
        private int _currentBlockIndex = -1;

        private List<AudioSource>[]			_blockAudioSources; //!< Store all audio sources of a block.
        private List<GameObjectPool>[]		_blockPools;		//!< Store the pool of each audio of a block.
        /// <summary>
        /// Rebuilt on each change of nearest block; a source is stopped only if its block is not in
        /// this list.
        /// </summary>
        private List<Block>					_plays;				//!< Store block where audio should be played.
        /// <summary>
        /// Keyed by the model's asset, so all blocks using one model share one pool.
        /// </summary>
        private Dictionary<GameObject, GameObjectPool> _pools;	//!< Store the pool by asset.
        private GameObject					_poolContainer;		//!< Game object that contain pool objects.

        #endregion

        #region Constructor and destructor.

        public TrackAudioManager()
        {
            _plays = new List<Block>();
            _pools = new Dictionary<GameObject, GameObjectPool>();
        }

        #endregion

        public void OnPreUninstallBlock(Block block, DeformContext context)
        {
            // Index i of the sources list and of the pools list refer to the same instance, so
            // each object returns to the pool that made it; both lists are then cleared.
            int	idx = block.Index;

            List<AudioSource> sources = _blockAudioSources[idx];
            List<GameObjectPool> pools = _blockPools[idx];

            for (int i = 0; i < sources.Count; ++i)
            {
                AudioSource source = sources[i];
                pools[i].Store(source.gameObject);
            }

            _blockAudioSources[block.Index].Clear();
            _blockPools[block.Index].Clear();
        }

        #region Inherited.

        protected override void Awake()
        {
            base.Awake();

            // The event is static, so OnDestroy must unsubscribe; otherwise uninstalls keep
            // calling into this manager after its lists are dropped.
            Block.PreUninstallEvent += OnPreUninstallBlock;

            // The per-block arrays are sized once here, so a block whose index is at or beyond
            // this count throws in every lookup.
            int		count = Track.Blocks.Count;

            _blockAudioSources = new List<AudioSource>[count];
            _blockPools = new List<GameObjectPool>[count];

            for (int i = 0; i < count; ++i)
            {
                _blockAudioSources[i] = new List<AudioSource>(DefaultPoolSize);
                _blockPools[i] = new List<GameObjectPool>(DefaultPoolSize);
            }

            _poolContainer = new GameObject();
            _poolContainer.name = "AudioPool";
            _poolContainer.transform.parent = Track.Transform;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            Block.PreUninstallEvent -= OnPreUninstallBlock;

            // Destroys the container along with the pooled objects parented under it; instances
            // currently parented to blocks sit outside it.
            GameObject.DestroyImmediate(_poolContainer);
            _poolContainer			= null;
            _blockAudioSources		= null;
            _blockPools				= null;
            _pools					= null;
            _plays					= null;
        }

        #endregion

        #region Audio source methods.

        public void TryAddAudioSources(Block block, BlockModel model, Vector3 position,
            Quaternion rotation, Vector3 scale)
        {
            // The world position is taken as the block position plus the local offset; if this
            // block or a linked block already has a source that close, nothing is placed.
            if (!CanAddAudioSource(position + block.Transform.position, block))
                return;

            GameObject asset = model.GameObject;

            GameObjectPool pool;
            // Creates the pool for a model the first time that model is used.
            if (!_pools.TryGetValue(asset, out pool))
            {
                pool = new GameObjectPool(asset, _poolContainer.transform, DefaultPoolSize, null);
                _pools.Add(asset, pool);
            }

            GameObject go = pool.New();
            go.tag = DontSave.TagName; // So it will not be stored and loaded by Unity.
            Transform tr = go.transform;
            tr.parent = block.Transform;
            tr.localPosition = position;
            tr.localRotation = rotation;
            tr.localScale = scale;

            AudioSource source = go.GetComponent<AudioSource>();
            // Only instances with an AudioSource are routed to the woosh mixer group and tracked,
            // so only those go back to the pool when the block is uninstalled.
            if (source != null)
            {
              int		idx = block.Index;
              source.outputAudioMixerGroup = TrackPlugin.Proxy.WooshMixer;
              _blockAudioSources[idx].Add(source);
              _blockPools[idx].Add(pool);
            }
        }

        /// <summary>
        /// Checks the block itself and each block in its Links, so sources stay apart across block
        /// joints.
        /// </summary>
        public bool CanAddAudioSource(Vector3 worldPosition, Block block)
        {
            if (!_CanAddAudioSource(worldPosition, block))
            {
                return false;
            }

            for (int i = 0; i < block.Links.Count; ++i)
            {
              Block	neighbor = block.Links[i];
              if (!_CanAddAudioSource(worldPosition, neighbor))
              {
                return false;
              }
            }
          return true;
        }

        public bool _CanAddAudioSource(Vector3 worldPosition, Block block)
        {
            // Compares squared distances to avoid square roots: a minimum of 10 becomes 100, so a
            // source 8 units away (64) rejects the spot.
            float	minDistance = Track.Environment.Audio.WooshMinDistance;
            minDistance *= minDistance;

            List<AudioSource>	sources = _blockAudioSources[block.Index];

            for (int i = 0; i < sources.Count; ++i)
            {
              if (sources[i].transform.position.SqrDistance(worldPosition) < minDistance)
              {
                return false;
              }
            }

            return true;
        }
        
        #endregion

        #region Inherited.

        protected override void Update()
        {
          base.Update();

          // True when the status is anything but Play; UpdateAudioSources receives its negation,
          // so sources start only in Play.
          bool	raceMode = TrackPlugin.Proxy.RaceModeStatus != TrackRaceModeStatus.Play;

            int newBlockIndex = Track.Visibility.CameraNearestBlockIndex;
            // Sources change only when the nearest block changes; a change of status alone neither
            // starts nor stops them.
            if (newBlockIndex != _currentBlockIndex)
            {
                _plays.Clear();

                // The new block goes first so that its blocks are in the list before the old ones
                // are stopped: moving from block 5 to block 6, whose neighbours are 5 and 7, plays
                // 5, 6 and 7, and the pass over 4, 5 and 6 then stops only block 4's sources.
                if (newBlockIndex != -1)
                    UpdateAudioSources(!raceMode, newBlockIndex);

                if (_currentBlockIndex != -1)
                    UpdateAudioSources(false, _currentBlockIndex);

                _currentBlockIndex = newBlockIndex;
            }

            UpdateMixer();
        }

        private void UpdateMixer()
        {
            if (Track.Environment == null || Track.Environment.Audio == null)
                return;

            TrackAudio audio = Track.Environment.Audio;

            AudioMixer mixer = audio.Mixer;

            if (mixer == null)
                return;

            float	fspeed;

            // The mixer is left unchanged when the vehicle speed is unavailable.
            if (!TrackPlugin.Proxy.GetMainVehicleLongitudinalVelocity(out fspeed))
              return;

            // Speed is scaled by Constants.MpsToKmph before the curves are evaluated.
            float	speed = fspeed * Constants.MpsToKmph;

            List<AudioMixerParameter> parameters = audio.VehiculeSpeedMixerParameters;
            for (int i = 0; i < parameters.Count; i++)
            {
                AudioMixerParameter p = parameters[i];
                // Each parameter's curve maps the speed to the value of the mixer parameter it
                // names.
                mixer.SetFloat(p.Name, p.Curve.Evaluate(speed));
            }
        }

        private void UpdateAudioSources(bool play, int index)
        {
            // Covers the block and its previous and next neighbours; a missing neighbour comes
            // back null and is skipped.
            Block current = Track.Blocks[index];

            UpdateAudioSources(current, play);
            UpdateAudioSources(current.GetPreviousBlock(), play);
            UpdateAudioSources(current.GetNextBlock(), play);
        }

        private void UpdateAudioSources(Block block, bool play)
        {

            if (block == null)
                return;

            // Guards calls made after OnDestroy has dropped the lists.
            if (_blockAudioSources == null)
                return;

            if (play)
                _plays.Add(block);


            List<AudioSource> sources = _blockAudioSources[block.Index];

            for (int i = 0; i < sources.Count; i++)
            {
                AudioSource source = sources[i];

                if (play)
                {
                    if (!source.isPlaying)
                        source.Play();
                }
                else
                {
                    // A block added to the list in this pass keeps its sources running, even when
                    // it also appears as a neighbour of the old block.
                    if (source.isPlaying && !_plays.Contains(block))
                        source.Stop();
                }
            }
        }

        #endregion
    }
}
