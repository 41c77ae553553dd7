/*
 * Stores a normalized pace curve with the duration and value range needed to scale it back, and
 * builds two blobs from it under the same unique id: a SkillPaceBlob holding only the duration and
 * range, and an AnimationCurveBlob holding the curve samples. Both blob interfaces are implemented
 * explicitly, so a caller picks which blob to build or key by naming its blob type.
 */
using Drasario.Ai.DOTS;
using Drasario.Core;
using Drasario.DOTS;
using Drasario.Serialization;
using Unity.Entities;
using UnityEngine;
using AnimationCurve = UnityEngine.AnimationCurve;

namespace Drasario.Racing.Catalogs.Ai
{
    /// <summary>
    /// An AI skill pace. Used to store the pace curve in the database.
    /// </summary>
    public class AiSkillPace : IUnique, IBlobifiableWithInfo<SkillPaceBlob>, IBlobifiableWithInfo<AnimationCurveBlob>
    {
        [DtdSerializeField]
        [Tooltip("Unique Id of the AiSkillPace. It needs to be registered.")]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;

        [DtdSerializeField]
        [Tooltip("Name of the skill pace. Solely used for edition.")]
        private string _name = "Skill Pace";

        [DtdSerializeField]
        [Tooltip("The duration of the pace curve. Required because the pace curve is considered normalized.")]
        private float _paceCurveDuration = 20.0f;

        [DtdSerializeField]
        [Tooltip("The range (x: min and y: max) of the pace curve values. Required because the pace curve is considered normalized.")]
        private Vector2 _paceCurveRange = new Vector2(-0.5f, 0.5f);

        /// <summary>
        /// This field has no initializer, so it stays null unless deserialization sets it, and the
        /// curve blob build passes it on as is.
        /// </summary>
        [DtdSerializeField]
        [Tooltip("The pace curve. The curve needs to be normalized as the duration and value range is stored in the SkillPaceBlob.")]
        private AnimationCurve _paceCurve;

        public UniqueId UniqueId => _uniqueId;

        public float PaceCurveDuration => _paceCurveDuration;
        public Vector2 PaceCurveRange => _paceCurveRange;
        public AnimationCurve PaceCurve => _paceCurve;

        /// <summary>
        /// Returns the name alone, without the unique id, so two paces with the same name print the
        /// same.
        /// </summary>
        public override string ToString()
        {
            return _name;
        }
        
        BlobifiableInfo IBlobifiableWithInfo<SkillPaceBlob>.GetBlobifiableInfo()
        {
            // Gets the same id and index 0 as the curve blob, and only the blob type tells the two
            // keys apart.
            return BlobifiableInfo.CreateBlobifiableInfo<SkillPaceBlob>((int)_uniqueId, 0);
        }

        /// <summary>
        /// As an explicit interface member, this is reachable only through
        /// IBlobifiableWithInfo&lt;SkillPaceBlob&gt;, which keeps it apart from the curve blob's
        /// BuildBlob of the same signature.
        /// </summary>
        void IBlobifiableWithInfo<SkillPaceBlob>.BuildBlob(ref BlobBuilder blobBuilder)
        {
            ref SkillPaceBlob paceBlob = ref blobBuilder.ConstructRoot<SkillPaceBlob>();

            // Only the duration and range are stored here; the curve samples go in the separate
            // AnimationCurveBlob.
            paceBlob.paceCurveDuration = PaceCurveDuration;
            paceBlob.paceCurveRange = PaceCurveRange;
        }

        BlobifiableInfo IBlobifiableWithInfo<AnimationCurveBlob>.GetBlobifiableInfo()
        {
            return BlobifiableInfo.CreateBlobifiableInfo<AnimationCurveBlob>((int)_uniqueId, 0);
        }

        void IBlobifiableWithInfo<AnimationCurveBlob>.BuildBlob(ref BlobBuilder blobBuilder)
        {
            // The root is constructed first and then filled through the same builder, so the
            // conversion writes the curve data into this blob's memory.
            ref AnimationCurveBlob paceCurveBlob = ref blobBuilder.ConstructRoot<AnimationCurveBlob>();
            CurveConversion.FillAnimationCurveBlob(PaceCurve, ref blobBuilder, ref paceCurveBlob);
        }
    }
}
