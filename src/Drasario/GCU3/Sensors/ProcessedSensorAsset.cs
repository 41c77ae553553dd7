/*
 * Stores an input sensor asset and an ordered list of arithmetic operations. ProcessValue passes
 * the input value through the operations one at a time, in list order, and each operation's output
 * becomes the next one's input.
 */
using UnityEngine;
using System.Collections.Generic;
using Drasario.Common;

namespace Drasario.GCU3.Sensors
{
    [UseVisualElements]
    public sealed class ProcessedSensorAsset : ScriptableSensorAsset
    {
        #region Properties
        public ScriptableSensorAsset InputSensorAsset => _inputSensorAsset;
        #endregion

        #region Methods 
        /// <summary>
        /// This is static but inside the class, so it can read the private operation list and keep
        /// it out of the public interface.
        /// </summary>
        internal static float ProcessValue(in float inputValue, ProcessedSensorAsset sensorAsset)
        {
            float currentValue = inputValue;

            // Order matters. With [Add 2, Multiply 3], an input of 4 gives (4+2)*3 = 18, and the
            // reversed order gives 4*3+2 = 14.
            foreach (ProcessorOperation operation in sensorAsset._operations)
            {
                currentValue = operation.Process(currentValue);
            }

            // When the list is empty, the input is returned unchanged.
            return currentValue;
        }
        #endregion
        #region Members

        /// <summary>
        /// Stored as an integer by Unity, so reordering members changes the saved operations.
        /// </summary>
        public enum OperationType
        {
            /// <summary>
            /// Addition can be used for subtraction too
            /// </summary>
            Add,
            /// <summary>
            /// Multiply can be used for division as well
            /// </summary>
            Multiply
        }

        [System.Serializable]
        public sealed class ProcessorOperation
        {
            [Tooltip("Operation: Add can also be used for substracting, Multiply can also be used for dividing")]
            [SerializeField] private OperationType _operationType = default;
            /// <summary>
            /// To subtract 5, use Add with -5; to divide by 2, use Multiply with 0.5.
            /// </summary>
            [Tooltip("Value: flat for Add, factor for Multiply")]
            [SerializeField] private float _value = 1;

            internal float Process(float input)
            {
                switch (_operationType)
                {
                    case OperationType.Add: return input + _value;
                    case OperationType.Multiply: return input * _value;
                    default: throw new System.NotImplementedException();
                }
            }
        }

        [SerializeField]
        private ScriptableSensorAsset _inputSensorAsset = default;
        [SerializeField]
        private List<ProcessorOperation> _operations = new List<ProcessorOperation>();
        #endregion 
    }
}
