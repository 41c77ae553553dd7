/*
 * JSON request variant that sends a list of multipart parts instead of a POST body, using the
 * upload configuration and an explicit endpoint. Subclasses add parts in their constructors before
 * Perform, while responses and errors still parse as JSON.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Core.FileSystem;
using Drasario.Libraries.Network;
using Newtonsoft.Json;

namespace Drasario.Core.Network
{
  /// <summary>
  /// A way to do multipart form requests
  /// </summary>
  public abstract class ApplicationUploadRequest<InputType, OutputType> : JsonApplicationRequest<InputType, OutputType, JsonErrorDTO>
      where InputType : JsonDTO, new()
      where OutputType : JsonDTO, new()
  {

    /// <summary>
    /// Created on the first Add, so it stays null when no part was added.
    /// </summary>
    private List<HttpPart> _uploadParts;

    public ApplicationUploadRequest(string endpoint) : base(RequestConfiguration.Upload,
        endpoint)
    {
    }


    protected void Add(string partName, byte[] partData)
    {
      if (_uploadParts == null)
      {
        _uploadParts = new List<HttpPart>();
      }

      // Parts added without a file name are sent with an application/json content type.
      _uploadParts.Add(new HttpPart(partName, partData, "application/json"));
    }

    protected void Add(string partName, byte[] partData, string fileName, string contentType)
    {
      if (_uploadParts == null)
      {
        _uploadParts = new List<HttpPart>();
      }

      _uploadParts.Add(new HttpPart(partName, partData, fileName, contentType));
    }

    public override async Task SendHttp()
    {
      // Sends the collected parts in place of the base POST; the executor still computes the
      // signature from HttpRequest.RequestData.
      await HttpRequest.SendMultipart(_uploadParts);
    }
  }
}
