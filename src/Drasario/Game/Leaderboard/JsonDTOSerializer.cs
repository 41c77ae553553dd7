/*
 * Converts between Leaderboard objects and their JSON DTO form, copying each item's id and field
 * values through JsonDTOItemValue.obj. An optional filter array, used in both directions, limits
 * which field keys are copied; with no filter every field is copied. Both methods return Failed
 * with null for a null input and Success otherwise.
 */
using System.Collections.Generic;

namespace Drasario.Game.Leaderboard
{
    public class JsonDTOSerializer : ILeaderboardSerializer<JsonDTOLeaderboard>
    {
        /// <summary>
        /// Null means no filtering. When set, fields are copied in filter order and keys an item
        /// lacks are skipped, so {"score","name"} on an item with only "score" yields one field. An
        /// empty array copies no fields, and a key listed twice makes Dictionary.Add throw
        /// ArgumentException for an item holding that key.
        /// </summary>
        string[] _filterFieldIdArray = null;

        #region DTOConvertionMethods

        public void SetFilterFieldIdArray(string[] filterFieldIdArray)
        {
            // The array is stored by reference, so later changes the caller makes to it affect
            // following conversions.
            _filterFieldIdArray = filterFieldIdArray;
        }

        public (SerializationResult, Leaderboard) Deserialize(JsonDTOLeaderboard jsonLeaderboard)
        {
            #region PARAM_VALIDATION
            if (jsonLeaderboard == null)
            {
                return (SerializationResult.Failed, null);
            }
            #endregion

            // One Item is built per DTO item, in the DTO's order.
            List<Item> items = new List<Item>(jsonLeaderboard.items.Count);

            foreach (JsonDTOItem jsonItem in jsonLeaderboard.items)
            {
                Dictionary<string, System.IComparable> fieldsDictionary = new Dictionary<string, System.IComparable>();

                if (_filterFieldIdArray != null)
                {
                    JsonDTOItemValue itemValue = null;

                    foreach (string key in _filterFieldIdArray)
                    {
                        if (jsonItem.fields.TryGetValue(key, out itemValue))
                        {
                            // Each value is unwrapped to its obj and stored as an IComparable.
                            fieldsDictionary.Add(key, itemValue.obj);
                        }
                    }
                }
                else
                {
                    foreach (var itemPair in jsonItem.fields)
                    {
                        fieldsDictionary.Add(itemPair.Key, itemPair.Value.obj);
                    }
                }

                Item item = new Item(jsonItem.id, fieldsDictionary);
                items.Add(item);
            }

            Leaderboard leaderboard = new Leaderboard(jsonLeaderboard.id, items);

            return (SerializationResult.Success, leaderboard);
        }

        public (SerializationResult, JsonDTOLeaderboard) Serialize(Leaderboard leaderboard)
        {
            #region PARAM_VALIDATION
            if (leaderboard == null)
            {
                return (SerializationResult.Failed, null);
            }
            #endregion

            JsonDTOLeaderboard jsonLeaderboard = new JsonDTOLeaderboard();
            jsonLeaderboard.id = leaderboard.Id;

            // Items are read by index from 0 to GetItemCount() - 1, so output order matches the
            // leaderboard's.
            int itemsCount = leaderboard.GetItemCount();
            jsonLeaderboard.items = new List<JsonDTOItem>(itemsCount);

            for (int itemIndex = 0; itemIndex < itemsCount; itemIndex++)
            {
                Item item = leaderboard.GetItemAt(itemIndex);

                JsonDTOItem jsonItem = new JsonDTOItem();
                jsonItem.id = item.Id;

                int fieldsCount = item.GetFieldCount();

                // Capacity uses the item's full field count even when the filter keeps fewer.
                jsonItem.fields = new Dictionary<string, JsonDTOItemValue>(fieldsCount);

                if (_filterFieldIdArray != null)
                {
                    System.IComparable fieldValue = null;

                    foreach (string fieldKey in _filterFieldIdArray)
                    {
                        if (item.ContainsField(fieldKey))
                        {
                            fieldValue = item.GetField(fieldKey);
                            jsonItem.fields.Add(fieldKey, new JsonDTOItemValue() { obj = fieldValue });
                        }
                    }
                }
                else
                {
                    // Unfiltered serialization walks KeyCollection, so field order follows that
                    // collection.
                    foreach (string fieldKey in item.KeyCollection)
                    {
                        jsonItem.fields.Add(fieldKey, new JsonDTOItemValue() { obj = item.GetField(fieldKey) });
                    }
                }

                jsonLeaderboard.items.Add(jsonItem);
            }

            return (SerializationResult.Success, jsonLeaderboard);
        }
        #endregion
    }
}
