/*
 * Keeps a table of known HTTP error codes and messages, logs errors that callers report, and
 * records the latest error worth surfacing as a pending one. LoadErrors reads a
 * semicolon-separated text asset into ErrorSet, and GetErrorMessageFromCode looks messages up
 * there. Each HandleError overload logs first. It then sets the pending fields only when
 * RaiseError finds the code in the raised-status set, and finally notifies OnErrorMessageRaised
 * subscribers. A later raised error overwrites an earlier pending one until ClearPendingError
 * resets it.
 */
using Drasario.Common;
using Drasario.Core.Network;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Drasario.Libraries.Network
{
    public class HttpErrorHandler
    {
        public HashSet<global::Drasario.Core.Network.HttpResult> ErrorSet
        {
            get
            {
                return _errorSet;
            }
            set
            {
                _errorSet = value;
            }
        }

        public HashSet<System.Net.HttpStatusCode> ErrorRaised
        {
            get
            {
                return _errorRaised;
            }
            set
            {
                _errorRaised = value;
            }
        }

        public bool HasPendingError
        {
            get { return _hasPendingError; }
            set { _hasPendingError = value; }
        }

        public string PendingErrorMessage
        {
            get { return _pendingErrorMessage; }
            set { _pendingErrorMessage = value; }
        }

        public uint PendingErrorCode
        {
            get { return _pendingErrorCode; }
            set { _pendingErrorCode = value; }
        }

        public event Action<string, string> OnErrorMessageRaised
        {
            add
            {
                // Removing first keeps a handler subscribed at most once, so adding the same
                // handler twice still calls it once per error.
                _onErrorMessageRaised -= value;
                _onErrorMessageRaised += value;
            }
            remove
            {
                _onErrorMessageRaised -= value;
            }
        }

        protected HashSet<global::Drasario.Core.Network.HttpResult> _errorSet = new HashSet<global::Drasario.Core.Network.HttpResult>();
        /// <summary>
        /// By default only 408 and 400 become pending errors; other codes are only logged and
        /// broadcast.
        /// </summary>
        protected HashSet<HttpStatusCode> _errorRaised = new HashSet<HttpStatusCode>() { HttpStatusCode.RequestTimeout, HttpStatusCode.BadRequest };
        protected bool _hasPendingError = false;
        protected string _pendingErrorMessage = "";
        /// <summary>
        /// 200 marks the no-error state, matching the value ClearPendingError restores.
        /// </summary>
        protected uint _pendingErrorCode = 200;
        protected Action<string, string> _onErrorMessageRaised;

        public HttpErrorHandler()
        {
        }

        public virtual void LoadErrors(TextAsset errorFile)
        {
            LoadErrorsFromCSV(errorFile);
        }

        public virtual void LoadErrorsFromCSV(TextAsset errorFileCSV)
        {
            // Split the file into lines
            string[] lines = Regex.Split(errorFileCSV.text, "\r\n|\r|\n");

            // Load each line into our error list
            for (uint i = 0; i < lines.Length; i++)
            {
                // Lines starting with # are comments and skipped, whatever their position.
                if (!lines[i].StartsWith("#"))
                {
                    // Empty fields are dropped, so "404;;Not found" still yields a code and a
                    // message as the first two entries.
                    string[] datum = lines[i].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    // Index 0 is treated as a header and skipped even without a # prefix; fields
                    // past the second are ignored.
                    if (i != 0 && datum.Length >= 2)
                    {
                        // Convert.ToInt32 throws on a non-numeric code field, stopping the load
                        // partway.
                        ErrorSet.Add(new HttpResult(Convert.ToInt32(datum[0]), datum[1]));
                    }
                }
            }
        }

        public string GetErrorMessageFromCode(uint errorCode)
        {
            // A linear scan over the set; the fallback text is returned for codes never loaded.
            foreach (HttpResult httpResult in ErrorSet)
            {
                if (httpResult.HttpCode == errorCode)
                {
                    return httpResult.Message;
                }
            }
            return "Unknown Error";
        }

        public virtual void HandleError(object caller, uint errorCode, string errorMessage)
        {
            Drasario.Common.Logger.LogError(GetType().Name, caller + " : " + errorCode + " : " + errorMessage);

            // Logging and notifying happen for every code, but only raised codes replace the
            // pending error.
            if (RaiseError(errorCode))
            {
                _hasPendingError = true;
                _pendingErrorMessage = caller + " : " + errorCode + " : " + errorMessage;
                _pendingErrorCode = errorCode;
            }

            // Subscribers are told about every handled error, whether or not it became pending.
            if (_onErrorMessageRaised != null)
            {
                _onErrorMessageRaised(errorCode.ToString(), errorMessage);
            }
        }

        public virtual void HandleError(object caller, uint errorCode)
        {
            string fullErrorMessage = caller + " : " + errorCode + " : " + GetErrorMessageFromCode(errorCode);
            Drasario.Common.Logger.LogError(GetType().Name, caller + " : " + fullErrorMessage);
            if (RaiseError(errorCode))
            {
                _hasPendingError = true;
                _pendingErrorMessage = fullErrorMessage;
                _pendingErrorCode = errorCode;
            }

            if (_onErrorMessageRaised != null)
            {
                // The message is looked up from the loaded table, so unknown codes report "Unknown
                // Error".
                _onErrorMessageRaised(errorCode.ToString(), GetErrorMessageFromCode(errorCode));
            }
        }

        public void ClearPendingError()
        {
            _hasPendingError = false;
            _pendingErrorMessage = "";
            _pendingErrorCode = 200;
        }

        public virtual bool RaiseError(uint errorCode)
        {
            // The uint is cast to the enum, so comparison is by number; e.g. 408 matches
            // RequestTimeout.
            return _errorRaised.Contains((HttpStatusCode)errorCode);
        }

        public virtual bool RaiseError(AbstractHttpRequest request)
        {
            return _errorRaised.Contains((HttpStatusCode)request.ResponseCode);
        }
    }
}
