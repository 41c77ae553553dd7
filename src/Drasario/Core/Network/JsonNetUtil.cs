/*
 * Implements the network JSON interface with Newtonsoft Json.NET: it serializes objects,
 * deserializes leniently and merges a JSON string into an existing object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Drasario.Core.Network
{
    public class JsonNetUtil : Libraries.Network.IJsonUtil
    {
        public string ToJsonString(object jsonObject)
        {
            return JsonConvert.SerializeObject(jsonObject);
        }

        public T ToObject<T>(string jsonString)
        {
            // Null input returns default; nulls in the JSON are skipped and every error is marked
            // handled, so faulty members stay unset instead of throwing.
            if (jsonString == null)
                return default;

            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Error = (sender, earg) =>
                {
                    earg.ErrorContext.Handled = true;
                }
            };

            return JsonConvert.DeserializeObject<T>(jsonString, settings);
        }

        public void Merge(string json, object previousJsonObject)
        {
            JContainer prevJson = previousJsonObject as JContainer;
            if (prevJson == null)
                prevJson = JToken.FromObject(previousJsonObject) as JContainer;

            // Arrays are replaced, explicit nulls overwrite, and names match ignoring case;
            // merging {"B":[3]} into {"a":1,"b":[1,2]} gives {"a":1,"b":[3]}.
            prevJson.Merge(JToken.Parse(json),
            new JsonMergeSettings
            {
                MergeArrayHandling = MergeArrayHandling.Replace,
                MergeNullValueHandling = MergeNullValueHandling.Merge,
                PropertyNameComparison = StringComparison.CurrentCultureIgnoreCase
            });

            Type prevType = previousJsonObject.GetType();
            // A JContainer is merged in place; any other object is populated from the merged result.
            if (!(previousJsonObject is JContainer))
                new JsonSerializer { ObjectCreationHandling = ObjectCreationHandling.Replace }
                    .Populate(prevJson.CreateReader(), previousJsonObject);
        }
    }
}
