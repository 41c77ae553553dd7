
/*
 * Ready-made JSON request built from an input DTO and an optional endpoint; in offline mode it
 * answers with a new empty OutputType.
 */
namespace Drasario.Core.Network
{
  /// <summary>
  /// Special form of RuntimeRequest where data are encoded and decoded from JSON to be provided as DTOs
  /// <para>InputType : The request data (can be anything if there is no request data).
  /// OutputType : The response data type.
  /// ErrorType : The type expected as an error if the request fails.</para>
  /// </summary>
  public class RunTimeJsonRequest<InputType, OutputType, ErrorType> : JsonApplicationRequest<InputType, OutputType, ErrorType>
      where InputType : JsonDTO, new()
      where OutputType : JsonDTO, new()
      where ErrorType : JsonErrorDTO
  {
    /// <summary>
    /// Set only by the two-argument constructor; with the single-argument constructor Endpoint
    /// stays null and requests go to the bare ServerUrl.
    /// </summary>
    private readonly string _endpoint;

    public override string Endpoint => _endpoint;

    /// <summary>
    ///   <para>Create a Application Request with a correctly typed input DTO</para>
    /// </summary>
    public RunTimeJsonRequest(InputType inputData)
    {
      // Assigning RequestData serializes the DTO into the HTTP body at once.
      RequestData = inputData;
    }

    public RunTimeJsonRequest(InputType inputData, string endpoint) : base(endpoint)
    {
      RequestData = inputData;
      // Set after the base has already built the URL from the endpoint argument, so it only
      // matters when Perform later rebuilds the URL from Endpoint.
      _endpoint = endpoint;    
    }

    public override OutputType BuildOfflineResponse()
    {
      return new OutputType();
    }
  }
}
