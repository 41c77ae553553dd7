/*
 * Classifies a track mesh GameObject into a deform location, a deform part and a set of
 * DeformFlags, mostly by searching its name for keywords. CreateCache reads one GameObject on its
 * own and stores the result together with its renderer and shared materials. Create then builds
 * the record for one placement from that cached result and an optional parent record, inheriting
 * flags, location, part and bank name from the parent wherever the cache leaves them open. The
 * flag-named boolean properties from NotMergeable to LodGroup read and write DeformFlags through
 * HasFlag and SetFlag, so assigning DeformFlags changes all of them at once. Equals and
 * GetHashCode identify a record by its GameObject reference plus its location, part and flags.
 */
using System;
using System.Runtime.CompilerServices;
using Drasario.Common;
using Drasario.Serialization;
using Drasario.TrackCommon;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.TrackNetwork
{
    public class BlockData : IEquatable<BlockData>
    {
        /// <summary>
        /// Set from the locator name in CreateCache; in Create it comes from the cache for locators
        /// and from the parent for everything else.
        /// </summary>
        [DtdSerializeField]
        public string BankName;
        [DtdSerializeField]
        public DeformLocation DeformLocation;
        [DtdSerializeField]
        public DeformPart DeformPart;
        [DtdSerializeField]
        public DeformFlags DeformFlags;
        [DtdSerializeField]
        public bool IsBridgeOrTunnel;

        [DtdSerializeField]
        [DtdDontWrite]
        private GameObject _gameObject;
        /// <summary>
        /// Lazily filled copy of the GameObject name; null means it has not been read yet.
        /// </summary>
        private string _name;
        private Renderer _renderer;
        private Material[] _rendererMaterials;
        /// <summary>
        /// Kept outside DeformFlags; Create takes it from the cache and ORs in the parent's value.
        /// </summary>
        private bool _editorNotMergeable;

        public Material[] RendererMaterials => _rendererMaterials;
        public Renderer Renderer => _renderer;
        public GameObject GameObject => _gameObject;
        public bool EditorNotMergeable
        {
            get => _editorNotMergeable;
            set => _editorNotMergeable = value;
        }
        /// <summary>
        /// Read once and then kept, so renaming the GameObject or swapping it with _SetGameObject
        /// leaves the value unchanged until Reset sets _name back to null. With no GameObject the
        /// empty string is cached.
        /// </summary>
        public string Name
        {
            get
            {
                if (_name == null)
                {
                    if (_gameObject != null)
                        _name = _gameObject.name;
                    else
                        _name = string.Empty;
                }
                return _name;
            }
        }

        /// <summary>
        /// The getter is protected, so code outside the class hierarchy reads mergeability through
        /// BlockModel.Mergeable, which also takes EditorNotMergeable into account.
        /// </summary>
        public bool NotMergeable
        {
            protected get => HasFlag(DeformFlags.NotMergeable);
            set => SetFlag(DeformFlags.NotMergeable, value);
        }
        public bool IsLocator
        {
            get => HasFlag(DeformFlags.IsLocator);
            set => SetFlag(DeformFlags.IsLocator, value);
        }
        public bool IsLocatorChild
        {
            get => HasFlag(DeformFlags.IsLocatorChild);
            set => SetFlag(DeformFlags.IsLocatorChild, value);
        }
        public bool LockY
        {
            get => HasFlag(DeformFlags.LockY);
            set => SetFlag(DeformFlags.LockY, value);
        }
        public bool Objects
        {
            get => HasFlag(DeformFlags.Objects);
            set => SetFlag(DeformFlags.Objects, value);
        }

        public bool Transition
        {
            get => HasFlag(DeformFlags.Transition);
            set => SetFlag(DeformFlags.Transition, value);
        }
        public bool Scale
        {
            get => HasFlag(DeformFlags.Scale);
            set => SetFlag(DeformFlags.Scale, value);
        }
        public bool Fixe
        {
            get => HasFlag(DeformFlags.Fixe);
            set => SetFlag(DeformFlags.Fixe, value);
        }
        public bool Tile
        {
            get => HasFlag(DeformFlags.Tile);
            set => SetFlag(DeformFlags.Tile, value);
        }
        public bool AmbiantOccluder
        {
            get => HasFlag(DeformFlags.AmbiantOccluder);
            set => SetFlag(DeformFlags.AmbiantOccluder, value);
        }

        public bool NotDeformable
        {
            get => HasFlag(DeformFlags.NotDeformable);
            set => SetFlag(DeformFlags.NotDeformable, value);
        }
        public bool Pivot
        {
            get => HasFlag(DeformFlags.Pivot);
            set => SetFlag(DeformFlags.Pivot, value);
        }
        public bool NoChildren
        {
            get => HasFlag(DeformFlags.NoChildren);
            set => SetFlag(DeformFlags.NoChildren, value);
        }

        public bool Animated
        {
            get => HasFlag(DeformFlags.Animated);
            set => SetFlag(DeformFlags.Animated, value);
        }
        public bool Collision
        {
            get => HasFlag(DeformFlags.Collision);
            set => SetFlag(DeformFlags.Collision, value);
        }
        public bool LocWater
        {
            get => HasFlag(DeformFlags.LocWater);
            set => SetFlag(DeformFlags.LocWater, value);
        }
        public bool Audio
        {
            get => HasFlag(DeformFlags.Audio);
            set => SetFlag(DeformFlags.Audio, value);
        }
        public bool LodGroup
        {
            get => HasFlag(DeformFlags.LodGroup);
            set => SetFlag(DeformFlags.LodGroup, value);
        }

        public Transform Transform => _gameObject.transform;

        public T AddComponent<T>() where T : Component
        {
            return _gameObject.AddComponent<T>();
        }
        public T GetComponent<T>() where T : Component
        {
            return _gameObject.GetComponentNoAlloc<T>();
        }
        public T[] GetComponents<T>() where T : Component
        {
            return _gameObject.GetComponents<T>();
        }

        /// <summary>
        /// For a mask of several bits this returns true when any one of them is set, not only when
        /// all of them are.
        /// </summary>
        public bool HasFlag(DeformFlags deformFlags)
        {
            return (deformFlags & DeformFlags) != 0;
        }
        /// <summary>
        /// Sets or clears exactly the bits in the mask and leaves every other bit as it was.
        /// </summary>
        public void SetFlag(DeformFlags deformFlags, bool enable)
        {
            DeformFlags = enable ? DeformFlags | deformFlags : DeformFlags & ~deformFlags;
        }
        public void SetFlag(DeformFlags deformFlags)
        {
            SetFlag(deformFlags, true);
        }

        /// <summary>
        /// Clears the GameObject link, cached name, renderer data, bank name, location, part and
        /// flags so a pooled record can be reused; Name is read again from the next GameObject.
        /// </summary>
        public void Reset()
        {
            _gameObject = null;
            _name = null;
            BankName = null;
            DeformLocation = DeformLocation.Undefined;
            DeformPart = DeformPart.Undefined;
            DeformFlags = DeformFlags.None;
            _renderer = null;
            _rendererMaterials = null;
        }

        /// <summary>
        /// Compares the GameObject with Unity's object operator, then location, part, flags and the
        /// bridge-or-tunnel flag; BankName, renderer data and EditorNotMergeable play no part.
        /// </summary>
        public bool Equals(BlockData other)
        {
            if (GameObject != other.GameObject)
                return false;
            if (DeformLocation != other.DeformLocation)
                return false;
            if (DeformPart != other.DeformPart)
                return false;
            if (DeformFlags != other.DeformFlags)
                return false;
            if (IsBridgeOrTunnel != other.IsBridgeOrTunnel)
                return false;
            return true;
        }

        /// <summary>
        /// Copies field by field into a model, sharing the GameObject, renderer and materials array
        /// references rather than duplicating them.
        /// </summary>
        public virtual void CopyTo(BlockModel target)
        {
            target._gameObject = _gameObject;
            target._name = _name;
            target.BankName = BankName;
            target.DeformLocation = DeformLocation;
            target.DeformPart = DeformPart;
            target.DeformFlags = DeformFlags;
            target._renderer = _renderer;
            target._rendererMaterials = _rendererMaterials;
        }
        /// <summary>
        /// The identity hash of the GameObject matches the reference comparison in Equals and is
        /// XORed with location, part and flags. IsBridgeOrTunnel is left out, which still gives
        /// equal records equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return RuntimeHelpers.GetHashCode(GameObject) ^ ((int) DeformLocation).GetHashCode() ^ ((int) DeformPart).GetHashCode() ^ ((int) DeformFlags).GetHashCode();
        }

        /// <summary>
        /// Only replaces the reference; flags and the other derived fields are left for the caller
        /// to set.
        /// </summary>
        public void _SetGameObject(GameObject gameObject)
        {
            _gameObject = gameObject;
        }

        /// <summary>
        /// Looks only at this one GameObject and never at a parent; gameObject must not be null,
        /// since its name is read at once. The keyword tests are case-sensitive substring searches,
        /// and their order matters wherever one keyword contains another.
        /// </summary>
        public void CreateCache(BlockDeformers deformers, GameObject gameObject)
        {
            _SetGameObject(gameObject);
            var name = gameObject.name;

            // Locators take no children. Only the all-upper and all-lower spellings match, so a
            // name containing "Locator" is not a locator.
            NoChildren = IsLocator = name.Contains("LOCATOR") || name.Contains("locator");

            // Barrier objects are split out only when the track uses instancing.
            if (deformers.Track.EnableInstancing && name.Contains("Barrier"))
            {
                NotMergeable = true;
                SetFlag(DeformFlags.Barrier);
            }

            if (name.Contains("ShadowMesh"))
            {
                AmbiantOccluder = true;
                NotMergeable = true;
            }
            if (name.Contains("LOCKWATER"))
            {
                LocWater = true;
            }
            if (name.Contains("OBJECTS"))
            {
                Objects = true;
            }

            // LEFT is tested first, so a name holding both LEFT and RIGHT ends up Left; the ROAD
            // and INDEFORMABLE branches below can still override this.
            if (name.Contains("LEFT"))
            {
                DeformLocation = DeformLocation.Left;
            }
            else if (name.Contains("RIGHT"))
            {
                DeformLocation = DeformLocation.Right;
            }
            else
            {
                DeformLocation = DeformLocation.Undefined;
            }

            // ROADSIDE contains ROAD, and the prefixed forms contain ROADSIDE, so the longer
            // keywords have to be tested first. Each roadside branch sets Scale, Fixe and Tile
            // explicitly; for example "LEFT_TILE_ROADSIDE" gives Left, RoadSide and only Tile.
            if (name.Contains("SCALE_ROADSIDE"))
            {
                DeformPart = DeformPart.RoadSide;
                Scale = true;
                Fixe = false;
                Tile = false;
            }
            else if (name.Contains("FIXE_ROADSIDE"))
            {
                DeformPart = DeformPart.RoadSide;
                Scale = false;
                Fixe = true;
                Tile = false;
            }
            else if (name.Contains("TILE_ROADSIDE"))
            {
                DeformPart = DeformPart.RoadSide;
                Scale = false;
                Fixe = false;
                Tile = true;
            }
            else if (name.Contains("ROADSIDE"))
            {
                DeformPart = DeformPart.RoadSide;
                Scale = false;
                Fixe = false;
                Tile = false;
            }
            else if (name.Contains("ROAD_TRANSITION"))
            {
                Transition = true;
                DeformPart = DeformPart.Road;
            }
            else if (name.Contains("ROAD"))
            {
                DeformPart = DeformPart.Road;
                DeformLocation = DeformLocation.LeftRight;
            }
            else if (name.Contains("EXTRA"))
            {
                DeformPart = DeformPart.Extra;
            }
            else
            {
                DeformPart = DeformPart.Undefined;
            }

            // DEFORM wins over PIVOT. When neither matches, the condition assigns LockY from the
            // LOCKY test as a side effect, and a LOCKY name becomes a pivot. Because ||
            // short-circuits, a name with both PIVOT and LOCKY never gets LockY set here. Names
            // containing ROAD (ROADSIDE included) and none of these keywords are non-pivot; all
            // others keep their current Pivot value.
            if (name.Contains("DEFORM"))
            {
                Pivot = false;
            }
            else if (name.Contains("PIVOT") || (LockY = name.Contains("LOCKY")))
            {
                Pivot = true;
            }
            else if (name.Contains("ROAD"))
            {
                Pivot = false;
            }

            // Only a _COL suffix counts, not the same text elsewhere in the name.
            if (name.EndsWith("_COL"))
            {
                Collision = true;
            }

            // INDEFORMABLE contains DEFORM, so the branch above has already cleared Pivot. This
            // block runs later, turns Pivot back on and forces the road part on both sides.
            if (name.Contains("INDEFORMABLE"))
            {
                NotDeformable = true;
                Pivot = true;
                DeformPart = DeformPart.Road;
                DeformLocation = DeformLocation.LeftRight;
            }

            // An animation trigger of either the current component type or the older one makes the
            // object animated and sets NoChildren and NotMergeable.
            if (GameObject.GetComponent<TrackAnimationTrigger>() != null || GameObject.GetComponent(TrackPlugin.Proxy.TrackAnimationTriggerOldType) != null)
            {
                Animated = true;
                NoChildren = true;
                NotMergeable = true;
            }

            // Create copies these into every placement record built from this cache.
            _renderer = GetComponent<Renderer>();
            if (_renderer != null)
            {
                _rendererMaterials = _renderer.sharedMaterials;
            }

            // The bank name is parsed from the GameObject name for locators only; for other
            // objects BankName is left as it was.
            if (IsLocator)
            {
                BlockLocators.GetBankName(Name, out BankName);
            }

            // An LODGroup gets the same NoChildren and NotMergeable treatment as an animated
            // object, plus the LodGroup flag.
            if (GameObject.GetComponent<LODGroup>() != null)
            {
                NoChildren = true;
                NotMergeable = true;
                LodGroup = true;
            }
        }

        /// <summary>
        /// Builds this record for one placement of gameObject, with parentModel null for a root.
        /// Returns false only for a locator, and only when not in editor mode or when lightmaps are
        /// being calculated; in every other case it returns true.
        /// </summary>
        public bool Create(Track track, GameObject gameObject, BlockData parentModel)
        {
            BlockDeformers deformers = track.Deformer.BlockDeformers;
            BlockData cache = deformers.GetCache(deformers, gameObject);
            _SetGameObject(gameObject);

            var name = cache.Name;

            // Flags are the union of the cached flags and all of the parent's flags, so a flag set
            // on a parent, such as Animated or NotDeformable, is passed down to the child.
            DeformFlags = cache.DeformFlags;
            EditorNotMergeable = cache.EditorNotMergeable;
            if (parentModel != null)
            {
                DeformFlags |= parentModel.DeformFlags;
                EditorNotMergeable |= parentModel.EditorNotMergeable;
            }
            
            // NoChildren and IsLocator are then reset to this object's own cached values, so these
            // two are not inherited through the union above.
            NoChildren = cache.NoChildren;
            IsLocator = cache.IsLocator;
            if (IsLocator)
            {
                if (!TrackTools.EditorMode || track.Deformer.Context.CalculateLightmaps)
                {
                    return false;
                }
            }
            // A parent's IsLocatorChild also passes down, so everything below a locator, at any
            // depth, is marked as a locator child.
            if (parentModel != null)
            {
                if (parentModel.IsLocator || parentModel.IsLocatorChild)
                {
                    IsLocatorChild = true;
                }
            }
            // Uses the object's own location if it has one, then the parent's, then Undefined.
            if (cache.DeformLocation != DeformLocation.Undefined)
            {
                DeformLocation = cache.DeformLocation;
            }
            else if (parentModel != null)
            {
                DeformLocation = parentModel.DeformLocation;
            }
            else
            {
                DeformLocation = DeformLocation.Undefined;
            }

            // Same order for the part, except that a root with no part keyword defaults to Side
            // rather than Undefined. A keyword-free child of a ROADSIDE parent therefore takes
            // RoadSide.
            if (cache.DeformPart != DeformPart.Undefined)
            {
                DeformPart = cache.DeformPart;
            }
            else if (parentModel != null)
            {
                DeformPart = parentModel.DeformPart;
            }
            else
            {
                DeformPart = DeformPart.Side;
            }

            // A non-deformable piece is placed as a pivot and pinned as a road piece on both
            // sides, overriding whatever it inherited.
            if (cache.NotDeformable || (parentModel != null && parentModel.NotDeformable))
            {
                NotDeformable = true;
                Pivot = true;
                DeformPart = DeformPart.Road;
                DeformLocation = DeformLocation.LeftRight;
            }

            // A non-locator takes its parent's bank name; a root that is not a locator keeps
            // whatever BankName already held.
            if (IsLocator)
            {
                BankName = cache.BankName;
            }
            else if (parentModel != null)
            {
                BankName = parentModel.BankName;
            }

            _renderer = cache._renderer;
            _rendererMaterials = cache._rendererMaterials;

            // When the track profile has light probes, a renderer that blends light probes is kept
            // out of merging.
            if (_renderer != null && deformers.Track.Profile.HaveLightprobes && _renderer.lightProbeUsage == LightProbeUsage.BlendProbes)
            {
                NotMergeable = true;
            }
            return true;
        }
    }
}
