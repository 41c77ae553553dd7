/*
 * Base for graph nodes stored as ScriptableObject assets, with a static registry shared by all
 * subclasses that maps identifier strings to factory delegates. A concrete type registers a
 * factory under the string its GetIdentifier returns, as GraphNode does in Initialize. Create can
 * then build an instance from that string alone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common.NodeGraph.Scriptable
{
    [Serializable]
    public abstract class Node : ScriptableObject, INode
    {
        protected delegate Node NodeCreation();

        #region Static Methods
        /// <summary>
        /// Create returns null for any identifier that was not registered here.
        /// </summary>
        private static Dictionary<string, NodeCreation> _creators = new Dictionary<string, NodeCreation>();

        public static Node Create(string identifier)
        {
            Node node = null;
            if (_creators.ContainsKey(identifier))
                node = _creators[identifier]();
            return node;
        }

        protected static void AddNodeCreation(string identifier, NodeCreation creation)
        {
            // Registering an identifier a second time keeps only the later factory.
            if (!_creators.ContainsKey(identifier))
            {
                _creators.Add(identifier, creation);
            }
            else
            {
                _creators[identifier] = creation;
            }
        }

        protected static T CreateNode<T>() where T : Node
        {
            // Uses ScriptableObject.CreateInstance, since ScriptableObjects are not built with
            // new.
            return CreateInstance<T>();
        }
        #endregion

        #region Fields
        [SerializeField]
        private string _name;
        [SerializeField]
        [HideInInspector]
        private int _inputCount;
        [SerializeField]
        [HideInInspector]
        private int _outputCount;
        [SerializeField]
        [HideInInspector]
        private Vector2 _position;

        #endregion

        #region Properties
        public Vector2 Position
        {
            get { return _position; }
            set { _position = value; }
        }
        public int InputCount
        {
            get { return _inputCount; }
            protected set { _inputCount = value; }
        }
        public int OutputCount
        {
            get { return _outputCount; }
            protected set { _outputCount = value; }
        }
        public string Name
        {
            get { return _name; }
            protected set { _name = value; }
        }
        #endregion

        #region Methods
        #region Node Methods
        public virtual void Delete()
        {
            // Only the name is cleared; position and port counts are left as they were.
            _name = null;
        }
        /// <summary>
        /// Resets both port counts to zero, so an override that calls this base has to set any
        /// counts after the call.
        /// </summary>
        public virtual void Init(string name)
        {
            _name = name;
            _inputCount = 0;
            _outputCount = 0;
        }
        /// <summary>
        /// Each inputs can have an individual id.
        /// </summary>
        public virtual int GetInputPortID(int inputIndex)
        {
            // By default a port's ID equals its index, so input 2 has ID 2; NodeLink stores these
            // IDs.
            return inputIndex;
        }
        /// <summary>
        /// Each Output can have an individual ID.
        /// </summary>
        public virtual int GetOutputPortID(int outputIndex)
        {
            return outputIndex;
        }
        /// <summary>
        /// Each concretization of Node must implement this function to diffenciate node with each other.
        /// </summary>
        public abstract string GetIdentifier();
        #endregion
        #endregion
    }
}
