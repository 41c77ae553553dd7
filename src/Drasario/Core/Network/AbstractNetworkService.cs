/*
 * Base for singleton network services that turns a RequestResult and an optionally parsed
 * functional error into a ServiceResponse. Success yields either a bare success flag or the typed
 * response. A failure becomes a typed functional error only when its code is a defined member of
 * the caller's enum; otherwise it collapses to a plain failure.
 */
using System;
using System.Linq;
using Drasario.Common;
using Drasario.Core.FileSystem;

namespace Drasario.Core.Network
{
  public abstract class AbstractNetworkService<T> : TrueSingleton<T> where T : AbstractNetworkService<T>, new()
  {
    protected ServiceResponse<ResponseType, FunctionalErrorCodeType, ErrorResponseType> BuildServiceResponse<ResponseType, FunctionalErrorCodeType, ErrorResponseType>(RequestResult<ResponseType> requestResult, ErrorResponseType functionalError) where ResponseType : JsonDTO, new() where FunctionalErrorCodeType : Enum where ErrorResponseType : JsonErrorDTO
    {
      if (requestResult.IsSuccess)
      {
        // An EmptyJson response carries no data, so success is reported as a bare flag instead of
        // wrapping the empty object.
        if (requestResult.Response is EmptyJson )
        {
          return new ServiceResponse<ResponseType, FunctionalErrorCodeType, ErrorResponseType>(true);
        }
        else
        {
          return new ServiceResponse<ResponseType, FunctionalErrorCodeType, ErrorResponseType>(requestResult.Response);
        }
      }
      else if(functionalError != null && functionalError.functionalErrorCode.HasValue)
      {
        var functionalErrorCode = functionalError.functionalErrorCode.Value;
        // Defined values are unboxed to int, so FunctionalErrorCodeType must have int as its
        // underlying type. Example: an enum with values 1 and 2 maps code 2 to a typed error,
        // while code 7 is logged and falls through to a plain failure.
        if (Enum.GetValues(typeof(FunctionalErrorCodeType)).Cast<int>().Contains(functionalErrorCode))
        {
          return new ServiceResponse<ResponseType, FunctionalErrorCodeType, ErrorResponseType>(
            (FunctionalErrorCodeType)(object)functionalError.functionalErrorCode.Value,
            functionalError);
        }
        else
        {
          Logger.LogError(GetType().Name, $"Unhandled functional error code: {functionalError.functionalErrorCode}");
        }
      }

      // Reached for a transport failure, a missing error DTO or code, or a code the enum does not
      // define.
      return new ServiceResponse<ResponseType, FunctionalErrorCodeType, ErrorResponseType>(false);
    }
  }
}
