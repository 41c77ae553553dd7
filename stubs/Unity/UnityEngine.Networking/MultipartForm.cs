// Stand-in for the Unity engine (UnityEngine.Networking.IMultipartFormSection, MultipartFormDataSection,
// MultipartFormFileSection): not the engine; the parts of a multipart/form-data body.
using System.Text;

namespace UnityEngine.Networking
{
    public interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        /// <summary>
        /// Null or empty data is accepted here; Unity throws an ArgumentException when a section
        /// has no body data.
        /// </summary>
        public MultipartFormDataSection(string name, byte[] data, string contentType)
        {
            sectionName = name;
            sectionData = data;
            this.contentType = contentType;
        }

        public MultipartFormDataSection(string name, byte[] data) : this(name, data, null) { }

        public MultipartFormDataSection(string name, string data) : this(name, Encoding.UTF8.GetBytes(data ?? string.Empty), "text/plain; charset=utf-8") { }

        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName => null;
        public string contentType { get; }
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        {
            sectionName = string.IsNullOrEmpty(name) ? "file" : name;
            sectionData = data;
            this.fileName = string.IsNullOrEmpty(fileName) ? "file.dat" : fileName;
            this.contentType = string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType;
        }

        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName { get; }
        public string contentType { get; }
    }
}
