/*
 * Holds the shared network state and error signalling that concrete managers build on: inspector
 * settings, the session token, the stored login and a three-state availability flag. Requests and
 * services report failures through RaiseFunctionalError and RaiseConnectionError. A functional
 * error cancels any recovery loop and signs out on certain codes. A connection error sets
 * availability to false and, with auto recovery on, reruns ServerInitialization once a second
 * until SetNetworkAvailable is called or play stops. Subclasses supply the URLs, JSON handling,
 * request creation and the project-specific initialization step.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.Core.Savegame;
using Drasario.Libraries.Network;
using UnityEngine;

namespace Drasario.Core.Network
{
    [ExecuteInEditMode]
    public abstract class INetworkManager : IGenericManager<INetworkManager>
    {
        private const string DRASARIO_LOGIN_PLAYER_PREF_KEY = "PP-DrasarioLogin";
        private const int NETWORK_RECOVERY_DELAY_MS     = 1000;

        public static string CurrentServerName => Instance.GetCurrentServerName();
        public static string DateFormat => _dateFormat;
        public static string StampFormat => _stampFormat; 
        private static string LoginPlayerPrefKey => DRASARIO_LOGIN_PLAYER_PREF_KEY; 
        
        public abstract string ServerUrl { get; }
        
        public string UniqueIdServerApiUrl => _uniqueIdServerApiUrl;
        
        public abstract IJsonUtil JsonLib { get; }

        public bool OfflineMode => _offlineMode;

        // Service Availability
        public bool IsNetworkAvailable => _networkAvailable != null && (bool)_networkAvailable;
        /// <summary>
        /// Null means no check has happened yet, which IsNetworkAvailable reports as unavailable;
        /// HasNetworkBeenTested tells that case apart from a real failure.
        /// </summary>
        public bool HasNetworkBeenTested => _networkAvailable != null;

        /// <summary>
        /// Like the two events below, adding removes the delegate first, so subscribing the same
        /// handler twice still calls it only once per raise.
        /// </summary>
        public event Action<int> FunctionalErrorRaised
        {
            add
            {
                _functionalErrorRaised -= value;
                _functionalErrorRaised += value;
            }
            remove
            {
                _functionalErrorRaised -= value;
            }
        }
        
        public event Action ConnectionErrorRaised
        {
            add
            {
                _connectionErrorRaised -= value;
                _connectionErrorRaised += value;
            }
            remove
            {
                _connectionErrorRaised -= value;
            }
        }

        public event Action NetworkRecoverred
        {
            add
            {
                _networkRecovered -= value;
                _networkRecovered += value;
            }
            remove
            {
                _networkRecovered -= value;
            }
        }
        
        public bool UseRouteApi           => _useRouteApi;
        public bool StealIdentity         => _stealIdentity;
        public string StolenIdentity      => _stolenIdentity;
        public byte RequestTimeOut        => _requestTimeOut;
        public byte RequestTimeOutLong    => _requestTimeOutLong;
        public byte RequestRetryCount     => _requestRetryCount;

        public HttpErrorHandler HttpErrorHandler { get; protected set; }
        public string AuthTokenSession => _authTokenSession;
        /// <summary>
        /// Signed in means holding a non-empty token; SignOut and the functional errors that sign
        /// out reset it to null.
        /// </summary>
        public bool IsSignedIn => !string.IsNullOrEmpty(_authTokenSession);
        public abstract string NFIUploadInfoUrl { get; }
        public abstract string NFIDownloadUrl { get; }
        public string ServerRouteApiUrl => _serverRouteUrl;
        public abstract ICatalogSynchronizer CatalogSynchronizer { get; }
        
        public string DrasarioLogin
        {
            get
            {
                // Only a non-null login is cached; a null result is not kept, so every access
                // retries loading until one succeeds.
                if (_drasarioLogin != null) return _drasarioLogin;
                _drasarioLogin = GetDrasarioLoginFromFile();
                return _drasarioLogin;
            }
        }
        
        /// <summary>
        /// Set by the route lookup in subclasses and read by the URL getters when the route API is
        /// enabled.
        /// </summary>
        public string RoutedHost { get; protected set; }
        
        [SerializeField]
        private string _uniqueIdServerApiUrl = "http://unique-id-server.example:9080";
        
        [SerializeField]
        private bool _useRouteApi = false;
        
        [SerializeField]
        private bool _stealIdentity = false;

        [SerializeField]
        private string _stolenIdentity = "";

        /// <summary>
        /// Timeouts and the retry count are bytes, so inspector values are limited to 0 to 255.
        /// </summary>
        [SerializeField]
        private byte _requestTimeOut = 5;

        [SerializeField]
        private byte _requestTimeOutLong = 20;

        [SerializeField]
        private byte _requestRetryCount = 5;
        
        [SerializeField]
        private string _serverRouteUrl = "";

        [SerializeField]
        private bool _autoNetworkRecovery = true;

        [SerializeField]
        private bool _offlineMode = false;
        
        private HttpErrorHandler _httpErrorHandler;
        private string _authTokenSession;
        private string _drasarioLogin;
        private string _routedHost;
        private Task _recoverNetworkTask;
        private bool _isInitializing;

        private CancellationTokenSource _cancellationTokenSource;

        private event Action<int> _functionalErrorRaised;
        private event Action _connectionErrorRaised;
        private event Action _networkRecovered;

        public void SignOut()
        {
            // Clearing the cached login makes the next DrasarioLogin read load it again from
            // storage or from the stolen identity.
            _authTokenSession = null;
            _drasarioLogin = null;
        }

        private static string _dateFormat  = "dd-MM-yyyy HH:mm:ss.fff";
        private static string _stampFormat = "dd-MM-yyyy HH:mm:ss";

        protected override void Awake()
        {
            base.Awake();
            InitializeManager();
        }

        #region Error/Network Methods

        public void RaiseFunctionalError(int errorCode)
        {
            // Cancelling stops an active recovery loop at its next check; with no loop running the
            // field is null and nothing happens.
            _cancellationTokenSource?.Cancel();

            // Maintenance, an invalid session token and the two catalog version range codes end
            // the session before listeners hear of the error; other codes only notify.
            switch (errorCode)
            {
                case (int)FunctionalErrorCode.ServerInMaintenance:
                case (int)ModuleFunctionalErrorCode.InvalidSessionToken:
                case (int)AssetCatalogFunctionalErrorCode.OutOfCoreVersionRange:
                case (int)AssetCatalogFunctionalErrorCode.OutOfContentVersionRange:
                    SignOut();
                    break;
            }
            _functionalErrorRaised?.Invoke(errorCode);
        }

        public void RaiseConnectionError()
        {
            // Only the change into unavailable is reported: while the flag is already false,
            // further calls return without logging, firing or starting recovery, whereas from null
            // or true the error is raised.
            if (_networkAvailable != null && !(bool)_networkAvailable)
            {
                return;
            }

            IDrasarioLogger.LogError<CoreTags.Network>("Network Unavailable!");
            _networkAvailable = false;

            _connectionErrorRaised?.Invoke();

            if (_autoNetworkRecovery)
            {
                TryRecoverNetworkConnection();
            }
        }

        public virtual void InitializeManager()
        {
            CreateErrorHandler();
        }

        public async Task<bool> PersistLogin(string login)
        {
            // In offline mode nothing is written and success is reported.
            if (OfflineMode) return true;
            
            return await SaveLogin(login);
        }

        public virtual string CreateUniqueLogin()
        {
            // Builds a 32-character hex GUID with dashes removed, so it should pass the
            // special-character check in GetDrasarioLoginFromFile.
            return (Guid.NewGuid().ToString().Replace(" ", "").Replace("-", "").RemoveSpecialCharacters());
        }

        protected virtual bool LoadLogin(out string drasarioLogin)
        {
            return PlayerPrefsHelper.TryGetString(LoginPlayerPrefKey, out drasarioLogin);
        }

        protected virtual async Task<bool> SaveLogin(string evenLogin)
        {
            // Writes to player prefs under a fixed key; subclasses can override this and LoadLogin
            // to use another store.
            PlayerPrefsHelper.SetString(LoginPlayerPrefKey, evenLogin);
            return true;
        }
        
        public void SignIn(string authToken)
        {
            _authTokenSession = authToken;
        }

        public void SetNetworkAvailable()
        {
            // Only a change from unavailable or untested fires NetworkRecoverred, and it also ends
            // the recovery loop's while condition.
            if (IsNetworkAvailable)
            {
                return;
            }

            _networkAvailable = true;

            _networkRecovered?.Invoke();
        }

        protected void _ForceSetLogin(string login)
        {
            // Every later uncached login lookup returns this value, but a login already cached
            // stays until SignOut clears it.
            _stealIdentity = true;
            _stolenIdentity = login;
        }

        private string GetDrasarioLoginFromFile()
        {
            // A stolen identity skips storage and all the checks below.
            if (_stealIdentity)
            {
                return _stolenIdentity;
            }

            if (!LoadLogin(out var drasarioLogin))
                return null;

            // A stored login that contains a fixed substring in any letter case, or any special
            // character, counts as absent and yields null.
            if (drasarioLogin.ToLower().Contains("lerpz"))
                return null;

            if (StringExtensions.ContainsSpecialCharacters(drasarioLogin))
                return null;

            return drasarioLogin;
        }

        private async void TryRecoverNetworkConnection()
        {
            // A running task or a restored network means no second loop starts; the field is set
            // before the await, so a call made during the loop sees it.
            if (_recoverNetworkTask != null || IsNetworkAvailable)
            {
                return;
            }
            
            // The source is disposed when the loop ends, and the field is cleared so that a
            // later RaiseFunctionalError does not touch the disposed instance.
            using (_cancellationTokenSource = new CancellationTokenSource())
            {
                try
                {
                    _recoverNetworkTask = RecoverNetworkTask(_cancellationTokenSource.Token);
                    await _recoverNetworkTask;
                }
                catch (Exception e)
                {
                    // The method is async void, so exceptions are logged here because no caller
                    // could observe them.
                    IDrasarioLogger.LogError<CoreTags.Network>(e.ToString());
                }
                finally
                {
                    _recoverNetworkTask = null;
                    _cancellationTokenSource = null;
                }
            }
        }

        private async Task RecoverNetworkTask(CancellationToken ct)
        {
            // Each pass waits one second and then runs initialization; the loop exits when
            // availability turns true, on cancellation, when play stops, or if an awaited call
            // throws.
            while (!IsNetworkAvailable)
            {
                if (ct.IsCancellationRequested || !Application.isPlaying)
                {
                    return;
                }

                // The delay does not take the token, so cancellation is noticed only at the next
                // check, up to a second later plus the time initialization takes.
                await Task.Delay(NETWORK_RECOVERY_DELAY_MS);

                await ServerInitialization(ct);
            }
        }

        public async Task ServerInitialization(CancellationToken token = default)
        {
            // Guards against overlapping runs: a call made while another is in progress returns at
            // once without waiting for it to finish.
            if (_isInitializing)
            {
                return;
            }

            _isInitializing = true;
            try
            {
                await ProjectServerInitialization(token);
            }
            finally
            {
                // Resetting in finally keeps a throwing initialization from blocking every later
                // attempt.
                _isInitializing = false;
            }
        }
        
        protected abstract Task ProjectServerInitialization(CancellationToken token = default);

        public abstract AbstractHttpRequest NewHttpRequestInstance(RequestConfiguration configuration, string url);
        
        public abstract Task LoadRouteUrl(CancellationToken token = default);
        
        public abstract void CreateErrorHandler();

        /// <summary>
        /// Null until the first connection error or SetNetworkAvailable call gives it a value.
        /// </summary>
        private bool? _networkAvailable;
        public abstract string GetCurrentServerName();

        #endregion
    }
}
