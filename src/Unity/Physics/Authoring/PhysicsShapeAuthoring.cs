/*
 * Holds the authoring data for a physics collision shape and the reusable material asset it can
 * take its material from. PhysicsMaterialTemplate is a ScriptableObject asset, made from the
 * editor's asset menu, that stores one set of material values. PhysicsShapeAuthoring is a
 * component that stores the shape's geometry, its own copy of every material value, and one
 * override flag per value. Each material getter on the shape is resolved per property: when a
 * template is assigned and that property's flag is off, it returns the template's value, otherwise
 * the shape's local value. Setters always write the local value, so a shape never changes its
 * template.
 */
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Physics.Authoring
{
    /// <summary>
    /// Shared physics material settings (response, friction, restitution, categories, tags) that
    /// shapes take from their template unless they override a property.
    /// </summary>
    [CreateAssetMenu(menuName = "Unity Physics/Physics Material Template")]
    public sealed class PhysicsMaterialTemplate : ScriptableObject, IPhysicsMaterialProperties
    {
        [SerializeField] CollisionResponsePolicy m_CollisionResponse = CollisionResponsePolicy.Collide;
        /// <summary>
        /// Defaults are friction 0.5, combined by geometric mean (0.5 against 0.8 gives about
        /// 0.63), and restitution 0, combined by taking the larger. The shape below starts from the
        /// same values, so a shape with no template behaves like one using a fresh template.
        /// </summary>
        [SerializeField] PhysicsMaterialCoefficient m_Friction = new PhysicsMaterialCoefficient { Value = 0.5f, CombineMode = Material.CombinePolicy.GeometricMean };
        [SerializeField] PhysicsMaterialCoefficient m_Restitution = new PhysicsMaterialCoefficient { Value = 0f, CombineMode = Material.CombinePolicy.Maximum };
        /// <summary>
        /// Both category masks start as Everything, so a new template belongs to every category and
        /// collides with every category; custom tags start with none set.
        /// </summary>
        [SerializeField] PhysicsCategoryTags m_BelongsTo = PhysicsCategoryTags.Everything;
        [SerializeField] PhysicsCategoryTags m_CollidesWith = PhysicsCategoryTags.Everything;
        [SerializeField] CustomPhysicsMaterialTags m_CustomTags = CustomPhysicsMaterialTags.Nothing;

        /// <summary>
        /// Template setters store values as given; no clamping or range check is applied to
        /// coefficients or masks here.
        /// </summary>
        public CollisionResponsePolicy CollisionResponse { get => m_CollisionResponse; set => m_CollisionResponse = value; }
        public PhysicsMaterialCoefficient Friction { get => m_Friction; set => m_Friction = value; }
        public PhysicsMaterialCoefficient Restitution { get => m_Restitution; set => m_Restitution = value; }
        public PhysicsCategoryTags BelongsTo { get => m_BelongsTo; set => m_BelongsTo = value; }
        public PhysicsCategoryTags CollidesWith { get => m_CollidesWith; set => m_CollidesWith = value; }
        public CustomPhysicsMaterialTags CustomTags { get => m_CustomTags; set => m_CustomTags = value; }
    }

    /// <summary>
    /// A collision shape on a game object: its kind and geometry in the object's space, and its
    /// material, read from the template for every property that is not overridden.
    /// </summary>
    public sealed class PhysicsShapeAuthoring : MonoBehaviour, IInheritPhysicsMaterialProperties
    {
        [SerializeField] ShapeType m_ShapeType = ShapeType.Box;
        /// <summary>
        /// Center and Orientation place the shape in the game object's own space; by default it is
        /// centred with no rotation.
        /// </summary>
        [SerializeField] float3 m_Center;
        [SerializeField] quaternion m_Orientation = quaternion.identity;
        /// <summary>
        /// Together with the Box default above, a new shape is a unit cube.
        /// </summary>
        [SerializeField] float3 m_Size = new float3(1f);
        [SerializeField] float m_Radius = 0.5f;
        [SerializeField] float m_Height = 1f;
        [SerializeField] float m_BevelRadius = 0.05f;
        /// <summary>
        /// CustomMesh starts null and is only stored; nothing in this class checks it against
        /// ShapeType.
        /// </summary>
        [SerializeField] UnityEngine.Mesh m_CustomMesh;

        [SerializeField] PhysicsMaterialTemplate m_Template;
        /// <summary>
        /// All six flags start false, so once a template is assigned every material property reads
        /// from it until its flag is set.
        /// </summary>
        [SerializeField] bool m_OverrideCollisionResponse, m_OverrideFriction, m_OverrideRestitution, m_OverrideBelongsTo, m_OverrideCollidesWith, m_OverrideCustomTags;
        /// <summary>
        /// The local material fields start with the same defaults as the template. They are what
        /// the getters return when no template is assigned or the matching flag is on, and what
        /// every setter writes.
        /// </summary>
        [SerializeField] CollisionResponsePolicy m_CollisionResponse = CollisionResponsePolicy.Collide;
        [SerializeField] PhysicsMaterialCoefficient m_Friction = new PhysicsMaterialCoefficient { Value = 0.5f, CombineMode = Material.CombinePolicy.GeometricMean };
        [SerializeField] PhysicsMaterialCoefficient m_Restitution = new PhysicsMaterialCoefficient { Value = 0f, CombineMode = Material.CombinePolicy.Maximum };
        [SerializeField] PhysicsCategoryTags m_BelongsTo = PhysicsCategoryTags.Everything;
        [SerializeField] PhysicsCategoryTags m_CollidesWith = PhysicsCategoryTags.Everything;
        [SerializeField] CustomPhysicsMaterialTags m_CustomTags = CustomPhysicsMaterialTags.Nothing;

        public ShapeType ShapeType { get => m_ShapeType; set => m_ShapeType = value; }
        public float3 Center { get => m_Center; set => m_Center = value; }
        public quaternion Orientation { get => m_Orientation; set => m_Orientation = value; }
        /// <summary>
        /// math.max works per component, so a negative axis is clamped to zero on set: (-2, 1, 3)
        /// becomes (0, 1, 3). Values written straight into the serialized field, as by
        /// deserialization, do not pass through this clamp.
        /// </summary>
        public float3 Size { get => m_Size; set => m_Size = math.max(value, 0f); }
        /// <summary>
        /// Radius, Height and BevelRadius clamp negatives to 0 in the same way; no upper bound or
        /// relation between them is enforced, so a bevel larger than the shape is accepted.
        /// </summary>
        public float Radius { get => m_Radius; set => m_Radius = math.max(value, 0f); }
        public float Height { get => m_Height; set => m_Height = math.max(value, 0f); }
        public float BevelRadius { get => m_BevelRadius; set => m_BevelRadius = math.max(value, 0f); }
        public UnityEngine.Mesh CustomMesh { get => m_CustomMesh; set => m_CustomMesh = value; }

        public PhysicsMaterialTemplate Template { get => m_Template; set => m_Template = value; }
        public bool OverrideCollisionResponse { get => m_OverrideCollisionResponse; set => m_OverrideCollisionResponse = value; }
        public bool OverrideFriction { get => m_OverrideFriction; set => m_OverrideFriction = value; }
        public bool OverrideRestitution { get => m_OverrideRestitution; set => m_OverrideRestitution = value; }
        public bool OverrideBelongsTo { get => m_OverrideBelongsTo; set => m_OverrideBelongsTo = value; }
        public bool OverrideCollidesWith { get => m_OverrideCollidesWith; set => m_OverrideCollidesWith = value; }
        public bool OverrideCustomTags { get => m_OverrideCustomTags; set => m_OverrideCustomTags = value; }

        /// <summary>
        /// A missing template wins over the flags: with m_Template null, every getter returns the
        /// local value whatever its override flag says. The check uses Unity's overloaded ==, so a
        /// template asset that has been destroyed also counts as missing.
        /// </summary>
        bool FromTemplate(bool overridden) => m_Template != null && !overridden;

        /// <summary>
        /// Example: with a template whose response is Collide and OverrideCollisionResponse false,
        /// setting CollisionResponse to another value stores it locally. The getter keeps returning
        /// Collide until the flag is set or the template is removed.
        /// </summary>
        public CollisionResponsePolicy CollisionResponse { get => FromTemplate(m_OverrideCollisionResponse) ? m_Template.CollisionResponse : m_CollisionResponse; set => m_CollisionResponse = value; }
        public PhysicsMaterialCoefficient Friction { get => FromTemplate(m_OverrideFriction) ? m_Template.Friction : m_Friction; set => m_Friction = value; }
        public PhysicsMaterialCoefficient Restitution { get => FromTemplate(m_OverrideRestitution) ? m_Template.Restitution : m_Restitution; set => m_Restitution = value; }
        public PhysicsCategoryTags BelongsTo { get => FromTemplate(m_OverrideBelongsTo) ? m_Template.BelongsTo : m_BelongsTo; set => m_BelongsTo = value; }
        public PhysicsCategoryTags CollidesWith { get => FromTemplate(m_OverrideCollidesWith) ? m_Template.CollidesWith : m_CollidesWith; set => m_CollidesWith = value; }
        public CustomPhysicsMaterialTags CustomTags { get => FromTemplate(m_OverrideCustomTags) ? m_Template.CustomTags : m_CustomTags; set => m_CustomTags = value; }
    }
}
