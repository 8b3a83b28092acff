using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using ALTEVEL.Core.Models.Entity.Response;
using NLog;

namespace ALTEVEL.Core.Models.Infrastructure
{
    /// <summary>
    /// The management portal (AOC) client. Calls carry the signed-in user's token.
    /// A 401 from the portal, or a call without a token, reaches the caller as an
    /// HttpRequestException whose StatusCode is Unauthorized.
    /// </summary>
    public class AocUserHttpClient
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly HttpClient http;

        public Uri BaseAddress { get; }

        /// <summary>
        /// The address the portal sends the browser to with the authorisation code.
        /// </summary>
        public string CallbackUrl => new Uri(BaseAddress, "signin/callback").ToString();

        /// <summary>
        /// Azure AD sign-in through the portal, returning to CallbackUrl.
        /// </summary>
        public string AzureAdSignInUrl => new Uri(BaseAddress, "signin/azuread?redirect_uri=" + Uri.EscapeDataString(CallbackUrl)).ToString();

        public string? AccessToken { get; private set; }

        public string? RefreshToken { get; private set; }

        /// <summary>
        /// Raised after the tokens were replaced (sign-in, refresh), so the session can keep the new
        /// refresh token.
        /// </summary>
        public event Action? TokenChanged;

        public AocUserHttpClient(AocSetting setting)
        {
            // Relative paths resolve under the base only when it ends with '/'.
            BaseAddress = new Uri(setting.BaseAddress.EndsWith('/') ? setting.BaseAddress : setting.BaseAddress + "/");
            http = new HttpClient { BaseAddress = BaseAddress, Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// Exchanges the authorisation code from the sign-in page for tokens. Throws when the portal
        /// refuses it.
        /// </summary>
        public async Task SignInAsync(string code)
        {
            var token = await SendAsync<TokenResponse>(HttpMethod.Post, "api/token",
                new Dictionary<string, string> { ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = CallbackUrl },
                false).ConfigureAwait(false);
            SetTokens(token);
        }

        /// <summary>
        /// True when a new token was obtained with the refresh token. Without a refresh token, or
        /// when the portal refuses or can't be reached, false.
        /// </summary>
        public async Task<bool> RefreshTokenAsync()
        {
            if (string.IsNullOrEmpty(RefreshToken))
            {
                return false;
            }

            try
            {
                var token = await SendAsync<TokenResponse>(HttpMethod.Post, "api/token",
                    new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = RefreshToken },
                    false).ConfigureAwait(false);
                SetTokens(token);
                return true;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Token refresh failed.");
                return false;
            }
        }

        /// <summary>
        /// Sets the refresh token kept from an earlier sign-in.
        /// </summary>
        public void SetRefreshToken(string? refreshToken)
        {
            AccessToken = null;
            RefreshToken = refreshToken;
        }

        public void ClearTokens()
        {
            AccessToken = null;
            RefreshToken = null;
        }

        public Task<UserResponse> GetUserAsync()
            => SendAsync<UserResponse>(HttpMethod.Get, "api/user");

        /// <summary>
        /// The policy for one key.
        /// </summary>
        public Task<PolicyResponse> GetPolicyAsync(string rasSeq)
            => SendAsync<PolicyResponse>(HttpMethod.Get, "api/policy?ras_seq=" + Uri.EscapeDataString(rasSeq));

        /// <summary>
        /// The keys the portal offers to the signed-in user.
        /// </summary>
        public Task<List<RasKeyResponse>> GetRasKeysAsync()
            => SendAsync<List<RasKeyResponse>>(HttpMethod.Get, "api/raskeys");

        public async Task LogoutAsync()
        {
            using var response = await SendRawAsync(HttpMethod.Post, "api/logout", null, true).ConfigureAwait(false);
        }

        /// <summary>
        /// True when the portal answers its health address (no sign-in needed).
        /// </summary>
        public async Task<bool> IsAvailableAsync()
        {
            try
            {
                using var response = await SendRawAsync(HttpMethod.Get, "api/health", null, false).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Portal is not available.");
                return false;
            }
        }

        private void SetTokens(TokenResponse token)
        {
            AccessToken = token.AccessToken;
            // A portal that does not rotate the refresh token sends none back; the old one stays.
            if (!string.IsNullOrEmpty(token.RefreshToken))
            {
                RefreshToken = token.RefreshToken;
            }
            TokenChanged?.Invoke();
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null, bool auth = true)
        {
            using var response = await SendRawAsync(method, path, body, auth).ConfigureAwait(false);
            return await response.Content.ReadFromJsonAsync<T>().ConfigureAwait(false)
                ?? throw new InvalidDataException("Empty response. path:" + path);
        }

        private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, object? body, bool auth)
        {
            if (auth && AccessToken is null)
            {
                throw new HttpRequestException("Not signed in.", null, HttpStatusCode.Unauthorized);
            }

            using var request = new HttpRequestMessage(method, path);
            if (auth)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            }
            if (body is not null)
            {
                request.Content = JsonContent.Create(body);
            }

            var response = await http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                logger.Warn($"Portal request failed. {method} {path} status:{(int)response.StatusCode}");
                response.Dispose();
                throw new HttpRequestException($"Portal request failed. path:{path}", null, response.StatusCode);
            }
            return response;
        }
    }
}
