using UnityEngine;
using System.Collections.Generic;
using System;

namespace Drasario.Dtd
{
	public class UnityDtdSerializer : Drasario.Common.DtdSerializer
	{
		private List<UnityEngine.Object> _unityObjects = new List<UnityEngine.Object>();
		public List<UnityEngine.Object> UnityObjects
		{
			get { return _unityObjects; }
			set { _unityObjects = value; }
		}

		public UnityDtdSerializer(bool buildMode = false, bool inGameEditor = false, bool undoRedo = false, int version = 3) : base()
		{
			Binder = new UnityDtdBinder(buildMode, inGameEditor, version, undoRedo);
		}

		public byte[] Serialize<T>(T instance) where T : class
		{
			(Binder as UnityDtdBinder).ClearUnityObjects();
			// The serializer starts with a list of its own; callers that share one with a reader
			// assign UnityObjects first.
			_unityObjects.Clear();
			return base.Serialize<T>(instance);
		}


		public static T Clone<T>(T instance) where T : class
		{
			// Serializer and deserializer share the unity object list
			UnityDtdSerializer writerSerializer = new UnityDtdSerializer();
			UnityDtdSerializer readerSerializer = new UnityDtdSerializer();
			List<UnityEngine.Object> unityObjects = new List<UnityEngine.Object>();
			writerSerializer.UnityObjects = unityObjects;
			readerSerializer.UnityObjects = unityObjects;

			byte[] dtd = writerSerializer.Serialize<T>(instance);
			return readerSerializer.Deserialize<T>(dtd);
		}
	}
}
