namespace Drasario.Libraries.Network
{
    /// <summary>
    /// One section of a multipart form: a field when FileName is empty, a file otherwise.
    /// </summary>
    public class HttpPart
    {
        public string PartName { get; }
        public byte[] Data { get; }
        public string FileName { get; }
        public string ContentType { get; }

        public HttpPart(string partName, byte[] data, string contentType)
            : this(partName, data, null, contentType)
        {
        }

        public HttpPart(string partName, byte[] data, string fileName, string contentType)
        {
            PartName = partName;
            Data = data;
            FileName = fileName;
            ContentType = contentType;
        }
    }
}
