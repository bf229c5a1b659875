/*
 * Obtains an access token for the static client named in the configuration. It delegates to
 * TokenHandler with the subspace certificate from App's certificate manager and keeps the latest
 * token in App's static token slot.
 */
using static MibeRen.Epic.Shared.DataModels;
using MibeRen.Epic.Shared;
using NLog;
using System.Threading.Tasks;
using System.Threading;

namespace DrareDor.Config
{
    internal class StaticClientHandler
    {
        #region Public Methods

        public StaticClientHandler(string url, ConfigModel configModel, CancellationToken token)
        {
            _url = url;
            _token = token;
            _configModel = configModel;
        }

        #endregion Public Methods
        #region Private Methods

        /// <summary>
        /// Retrieves the static client access token and stores it.
        /// </summary>
        private void GetToken()
        {
            // Relies on App.Initialize having loaded the subspace certificate; with a null
            // certificate TokenHandler produces an empty assertion.
            var cert = App.GetCertificateManager()?.GetSubspaceCertificate();
            var tokenHandler = new TokenHandler(_configModel.ClientId!, cert!, _url, _token);
            // Running the async call on the thread pool keeps its continuations off the caller's
            // synchronization context while this thread blocks.
            App.SetStaticClToken(Task.Run(() => tokenHandler.GetAccessTokenAsync()).GetAwaiter().GetResult());
        }
        #endregion Private Methods

        #region Public Methods

        public string GetAccessToken()
        {
            // Fetches a fresh token on every call. Because SetStaticClToken ignores empty strings,
            // a failed fetch returns the previously stored token, or an empty string if none was
            // stored.
            GetToken();
            return App.GetStaticClToken();
        }

        public string GetClientId()
        {
            return _configModel.ClientId!;
        }
        #endregion Public Methods

        private readonly string _url;
        private CancellationToken _token;
        private readonly ConfigModel _configModel;
    }
}
