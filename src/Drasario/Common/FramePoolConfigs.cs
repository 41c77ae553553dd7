/*
 * Serializable settings describing frame pools by type and context names. Object pool entries
 * carry a size, and array pool entries carry an int-to-int dictionary. Unity's serializer does not
 * store dictionaries, so FrameArrayPoolConfig copies sizePerCapacity into parallel keys and values
 * lists before serialization and rebuilds it from them afterwards.
 */
using Drasario.Serialization;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common
{
	[Serializable]
	public class FramePoolConfigs
	{
		#region Aux classes
		[Serializable]
		public class FramePoolConfig
		{
			[DtdSerializeField]
			public string type = string.Empty;

			[DtdSerializeField]
			public string context = string.Empty;
		}

        [Serializable]
        public class FrameObjectPoolConfig : FramePoolConfig
        {
            [DtdSerializeField]
            public int size;
        }

        [Serializable]
        public class FrameArrayPoolConfig : FramePoolConfig, ISerializationCallbackReceiver
        {
            [DtdSerializeField]
            public Dictionary<int, int> sizePerCapacity = new Dictionary<int, int>();

            [SerializeField]
            public List<int> keys;

            [SerializeField]
            public List<int> values;

            public void OnAfterDeserialize()
            {
                // When either list is missing, the dictionary is left as it is.
                if (keys == null || values == null)
                    return;
                // The dictionary is emptied first so entries from an earlier deserialization
                // do not remain.
                sizePerCapacity.Clear();
                for (int i = 0; i < keys.Count; i++)
                {
                    // Entries pair by index. A repeated key makes Add throw, and a values list
                    // shorter than keys throws on the missing index.
                    sizePerCapacity.Add(keys[i], values[i]);
                }
            }

            public void OnBeforeSerialize()
            {
                // An empty dictionary writes nothing, so keys and values keep whatever they held.
                if (sizePerCapacity.Keys.Count == 0)
                    return;

                keys = new List<int>();
                values = new List<int>();

                // Keys and values are filled in the same pass, so index i in both lists describes
                // one dictionary entry.
                foreach (var key in sizePerCapacity.Keys)
                {
                    keys.Add(key);
                    values.Add(sizePerCapacity[key]);
                }
            }
        }
		#endregion

		[DtdSerializeField]
        public List<FrameObjectPoolConfig> frameObjectPoolConfigs = new List<FrameObjectPoolConfig>();
		
		[DtdSerializeField]
		public List<FrameArrayPoolConfig> frameArrayPoolConfigs = new List<FrameArrayPoolConfig>();
	}
}
