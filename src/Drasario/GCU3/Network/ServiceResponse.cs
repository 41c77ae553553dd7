/*
 * Carries the outcome of a service call: a success flag, a network-error flag, the parsed response
 * and a functional error code. The constructor chosen sets the state. The response constructor
 * marks success, the error-code constructor marks failure and may keep a parsed body, and
 * NetworkError builds a failure flagged as a network error.
 */
namespace Drasario.GCU3.Network
{
    public class ServiceResponse<ResponseType, FunctionalErrorCodeType>
    {
        #region Variables
        private bool _isSuccess;
        private bool _isNetworkError;
        private ResponseType _response;
        private FunctionalErrorCodeType _functionalErrorCode;
        #endregion

        #region Properties
        public bool IsSuccess => _isSuccess;
        public bool IsNetworkError => _isNetworkError;
        public ResponseType Response => _response;
        public FunctionalErrorCodeType FunctionalErrorCode => _functionalErrorCode;
        #endregion

        #region Constructors
        /// <summary>
        /// Leaves the response and the error code at their defaults.
        /// </summary>
        public ServiceResponse(bool isSuccess)
        {
            _isSuccess = isSuccess;
        }

        public ServiceResponse(ResponseType response)
        {
            _isSuccess = true;
            _response = response;
        }

        public ServiceResponse(FunctionalErrorCodeType functionalErrorCode, ResponseType response = default)
        {
            _isSuccess = false;
            _functionalErrorCode = functionalErrorCode;
            _response = response;
        }
        #endregion

        #region Functions
        public static ServiceResponse<ResponseType, FunctionalErrorCodeType> NetworkError()
        {
            return new ServiceResponse<ResponseType, FunctionalErrorCodeType>(false) { _isNetworkError = true };
        }
        #endregion
    }
}
