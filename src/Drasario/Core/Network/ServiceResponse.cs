/*
 * Wraps the outcome of a service call in one of three shapes: success with a response, a bare
 * success or failure flag, or failure with a functional error code and an error body. Callers
 * check IsSuccess before reading the other properties.
 */
using System;

namespace Drasario.Core.Network
{
    public class ServiceResponse<ResponseType, FunctionalErrorCodeType, ErrorResponseType> where FunctionalErrorCodeType : Enum
    {
        private bool                     _isSuccess;
        private ResponseType             _response;
        private FunctionalErrorCodeType  _functionalErrorCode;
        private ErrorResponseType        _errorResponse;

        public bool                    IsSuccess           => _isSuccess;
        public ResponseType            Response            => _response;
        public FunctionalErrorCodeType FunctionalErrorCode => _functionalErrorCode;
        public ErrorResponseType       Error               => _errorResponse;

        /// <summary>
        /// Only the flag is set; the response, code and error keep their defaults, so
        /// FunctionalErrorCode reads as the enum's zero value.
        /// </summary>
        public ServiceResponse(bool isSuccess)
        {
            _isSuccess           = isSuccess;
        }
        
        public ServiceResponse(ResponseType response)
        {
            _isSuccess = true;
            _response  = response;
        }

        /// <summary>
        /// An error result leaves Response at its default value.
        /// </summary>
        public ServiceResponse(FunctionalErrorCodeType functionalErrorCode, ErrorResponseType errorResponse)
        {
            _isSuccess           = false;
            _functionalErrorCode = functionalErrorCode;
            _errorResponse       = errorResponse;
        }
    }
}
