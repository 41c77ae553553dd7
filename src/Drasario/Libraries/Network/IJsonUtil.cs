namespace Drasario.Libraries.Network
{
    /// <summary>
    /// Abstraction of the serialization library to use within the HTTP library
    /// </summary>
    public interface IJsonUtil
    {
        string ToJsonString(object jsonObject);

        T ToObject<T>(string jsonString);

        /// <summary>
        /// Fills an existing object from json instead of creating a new one.
        /// </summary>
        void Merge(string json, object previousJsonObject);
    }
}
