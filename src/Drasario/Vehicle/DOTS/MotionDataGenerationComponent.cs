/*
 * Pairs a linear motion record with a velocity value, and turns arrays of these pairs into arrays
 * of LinearMotionData.
 */
namespace Drasario.Vehicle.DOTS
{
    public struct MotionDataGenerationComponent
    {
        private float _motionDataVelocity;
        private NativeLinearMotionData _motionData;

        public float MotionDataVelocity
        {
            get { return _motionDataVelocity; }
            internal set { _motionDataVelocity = value; }
        }

        public NativeLinearMotionData MotionData
        {
            get { return _motionData; }
            internal set { _motionData = value; }
        }

        /// <summary>
        /// The output keeps the input's length and order, with each entry made by
        /// MotionData.ConvertIntoLegacy. MotionDataVelocity is not carried over. A null array fails
        /// at the Length read.
        /// </summary>
        public static LinearMotionData[] ConvertIntoLegacy(MotionDataGenerationComponent[] motionDataGenerationComponents)
        {
            var length = motionDataGenerationComponents.Length;
            var linearMotionData = new LinearMotionData[length];
            for (int i = 0; i < length; i++)
            {
                linearMotionData[i] = motionDataGenerationComponents[i].MotionData.ConvertIntoLegacy();
            }

            return linearMotionData;
        }
    }
}
