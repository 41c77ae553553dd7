/*
 * Shows and hides named tool GameObjects from an inspector list by switching their active state.
 * Both public methods look the name up in a name-to-object dictionary built from that list. They
 * log a warning and change nothing when the name is unknown or maps to a null object. Showing
 * activates only an inactive object, and hiding deactivates only an active one. Destroying the
 * component drops the dictionary.
 */
using Drasario.Common;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Animations
{
	public class GCU3EngineerToolsDisplayer : MonoBehaviour
	{
		[System.Serializable]
		public struct ToolObject
		{
			[Tooltip("Name associated to the tool")]
			[SerializeField]
			private string _toolName;
			[Tooltip("GameObject of the tool")]
			[SerializeField]
			private GameObject _toolObject;

			public string Name => _toolName;
			public GameObject Object => _toolObject;
		}
		
		[SerializeField]
		private List<ToolObject> _tools = new List<ToolObject>();

		/// <summary>
		/// Built lazily on first access. Tools added to _tools afterwards are not picked up, and
		/// for a duplicate name the last entry wins.
		/// </summary>
		private Dictionary<string, GameObject> _objectByToolNameCache;
		public Dictionary<string, GameObject> ObjectByToolName
		{
			get
			{
				// OnDestroy resets the cache to null, so any access after that rebuilds it from
				// _tools.
				if (_objectByToolNameCache == null)
				{
					_objectByToolNameCache = new Dictionary<string, GameObject>();
					foreach (ToolObject toolObject in _tools)
					{
						// Uses indexer assignment rather than Add, so a repeated name overwrites
						// the earlier entry instead of throwing.
						_objectByToolNameCache[toolObject.Name] = toolObject.Object;
					}
				}
				return _objectByToolNameCache;
			}
		}
		
        private void OnDestroy()
        {
            if (_objectByToolNameCache != null)
            {
                _objectByToolNameCache.Clear();
                _objectByToolNameCache = null;
            }
        }

        public void ShowTool(string toolName)
        {
            GameObject toolGameObject = GetToolObject(toolName);
            // Returns silently when the lookup fails, since GetToolObject has already logged the
            // warning.
            if (toolGameObject?.activeSelf == false)
            {
                // Reached only for a found, inactive object, because a null object gives a null
                // comparison result, which is not false.
                toolGameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Duplicates the lookup of GetToolObject inline, and its warnings read ShowTool even
        /// though this method hides.
        /// </summary>
        public void HideTool(string toolName)
        {
            if (!ObjectByToolName.TryGetValue(toolName, out GameObject toolObject))
            {
                IDrasarioLogger.LogWarning<GCU3Tags.PerformanceShop.Engineers>($"ShowTool({toolName}) is being called, but no such tool is managed!", this);
                return;
            }
            if (toolObject == null)
            {
                IDrasarioLogger.LogWarning<GCU3Tags.PerformanceShop.Engineers>($"ShowTool({toolName}) is being called, but corresponding GameObject is null!", this);
                return;
            }
            
            if (toolObject?.activeSelf == true)
            {
                // Runs only when the object is active, so hiding a tool that is already hidden
                // does nothing.
                toolObject.SetActive(false);
            }
        }
        
        /// <summary>
        /// Returns the mapped object, or null after one warning. A null toolName makes TryGetValue
        /// throw an ArgumentNullException rather than log.
        /// </summary>
        private GameObject GetToolObject(string toolName)
        {
            if (!ObjectByToolName.TryGetValue(toolName, out GameObject toolObject))
            {
                IDrasarioLogger.LogWarning<GCU3Tags.PerformanceShop.Engineers>($"ShowTool({toolName}) is being called, but no such tool is managed!", this);
                return null;
            }
            if (toolObject == null)
            {
                IDrasarioLogger.LogWarning<GCU3Tags.PerformanceShop.Engineers>($"ShowTool({toolName}) is being called, but corresponding GameObject is null!", this);
                return null;
            }

            return toolObject;
        }
	}
}
