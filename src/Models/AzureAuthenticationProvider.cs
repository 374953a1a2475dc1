using Microsoft.Graph;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using MqUtilsNET;
using System;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Net.Http;
using RecordImporter.Models;

namespace RecordImporter.Models
{
    /// <summary>
    /// The auth provider authenticates the graph service client requests.
    /// </summary>
    public class AzureAuthenticationProvider : IAuthenticationProvider
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="clientId">The client ID of the application.</param>
        /// <param name="appKey">The app key of the application.</param>
        /// <param name="aadInstance">The Azure AD instance URL.</param>
        /// <param name="tenantID">The Azure tenant ID.</param>
        /// <param name="accessToken">The access token of the current session.</param>
        public AzureAuthenticationProvider(string clientId, string appKey, string aadInstance, string tenantID, string accessToken)
        {
            // With no accessToken supplied, the first request obtains one, which is then reused
            // until it expires.
            ClientId = clientId;
            AppKey = appKey;
            AadInstance = aadInstance;
            TenantID = tenantID;
            AccessToken = accessToken;
            MqEventLog.LogInformation("AzureAuthenticationProvider AzureAuthenticationProvider was created with Client ID:" + clientId +
                            "\nAAD Instance:" + aadInstance + "\nTenant ID:" + tenantID);
        }

        /// <summary>
        /// The MS Graph AD Client App Id.
        /// </summary>
        private string ClientId = string.Empty;

        /// <summary>
        /// The client application key.
        /// </summary>
        private string AppKey = string.Empty;

        /// <summary>
        /// The Azure AD Instance URL.
        /// </summary>
        private string AadInstance = string.Empty;

        /// <summary>
        /// The Azure Tenant ID.
        /// </summary>
        private string TenantID = string.Empty;

        /// <summary>
        /// The access token of the current session.
        /// </summary>
        private string AccessToken = null;

        /// <summary>
        /// When the obtained access token expires; a supplied token carries no expiry here.
        /// </summary>
        private DateTimeOffset AccessTokenExpiresOn = DateTimeOffset.MaxValue;

        /// <summary>
        /// Authenticates the request to the MS Graph service.
        /// </summary>
        /// <param name="request">The http request sent to the graph service.</param>
        /// <returns>Task.</returns>
        public async Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            try
            {
                MqEventLog.LogInformation("Started. Client Id=" + ClientId + "\naadInstance=" + AadInstance + " tenantID=" + TenantID , MqEventLog.EventLogLevel.Extreme, "AuthenticateRequestAsync");

                // ClaimsPrincipal.Current can be null outside a hosted request, and this line then
                // throws; the catch below swallows the exception.
                Claim userIDClaim = ClaimsPrincipal.Current.FindFirst(ClaimTypes.NameIdentifier);
                string signedInUserID = string.Empty;
                if (userIDClaim != null)
                {
                    signedInUserID = userIDClaim.Value;
                }
                // AadInstance must be a format string with a {0} placeholder for the tenant ID.
                string authority = string.Format(CultureInfo.InvariantCulture, AadInstance, TenantID);
                ClientCredential credential = new ClientCredential(ClientId, AppKey);
                MqEventLog.LogInformation("Signed In User ID=" + signedInUserID + "\nAuthority:" + authority + "\nCreds:" + credential.ToString());

                ADALTokenCache tokenCache = new ADALTokenCache(signedInUserID);
                // The token cache built above is not passed to this context, so the context keeps
                // its own default cache.
                AuthenticationContext authenticationContext = new AuthenticationContext(authority, false); // an ADAL's AuthenticationContext
                MqEventLog.LogInformation("Created new authentication context with token cache:" + tokenCache.Serialize() + "\nNow acquiring a token...");
                if(string.IsNullOrWhiteSpace(AccessToken) || AccessTokenExpiresOn <= DateTimeOffset.UtcNow)
                {
                    // Client-credentials flow: an app-only token for Microsoft Graph, with no
                    // signed-in user involved.
                    AuthenticationResult authResult = await authenticationContext.AcquireTokenAsync("https://graph.microsoft.com/", credential);
                    MqEventLog.LogInformation("Got the acces token. \nNow adding it to the request...");
                    AccessToken = authResult.AccessToken;
                    AccessTokenExpiresOn = authResult.ExpiresOn;
                }

                // A token obtained above is sent until it expires, then a new one is obtained.
                request.Headers.Add("Authorization", "Bearer " + AccessToken);
                MqEventLog.LogInformation("Finished. Client Id=" + ClientId + "\naadInstance=" + AadInstance + " tenantID=" + TenantID, MqEventLog.EventLogLevel.Extreme, "AuthenticateRequestAsync");

            }
            catch (Exception ex)
            {
                // Failures are only logged, so the request goes on without an Authorization header
                // and Graph rejects it.
                MqEventLog.LogError(nameof(AzureAuthenticationProvider) +" -> " + nameof(AuthenticateRequestAsync) +  ": " + ex.ToString());
            }
        }
    }
}
