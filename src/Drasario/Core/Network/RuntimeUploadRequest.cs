/*
 * Multipart upload of one file, optionally preceded by the input DTO as a JSON part.
 */
using Drasario.Core.FileSystem;

namespace Drasario.Core.Network
{
  /// <summary>
  /// A way to do a multipart form request with an InputType as "json" part
  /// </summary>
  public class RuntimeUploadRequest<InputType, OutputType> : ApplicationUploadRequest<InputType, OutputType>
      where InputType : JsonDTO, new()
      where OutputType : JsonDTO, new()
  {
    private const string JSON_PART_NAME = "json";
    private const string FILE_PART_NAME = "file";

    private string _endpoint;

    public override string Endpoint => _endpoint;

    public RuntimeUploadRequest(IFile file, string endpoint) : base(endpoint)
    {
      // Without input data the HTTP body stays null, so the signature covers empty text.
      Add(FILE_PART_NAME, file.BytesContent, file.Name, file.MimeType);
      _endpoint = endpoint;
    }

    public RuntimeUploadRequest(IFile file, InputType inputData, string endpoint) : base(endpoint)
    {
      // RequestData must be set first: it serializes the DTO into HttpRequest.RequestData, and
      // those bytes become the json part and are also what the executor signs.
      RequestData = inputData;
      Add(JSON_PART_NAME, HttpRequest.RequestData);
      Add(FILE_PART_NAME, file.BytesContent, file.Name, file.MimeType);
      _endpoint = endpoint;
    }

    public override OutputType BuildOfflineResponse()
    {
      return new OutputType();
    }
  }
}
