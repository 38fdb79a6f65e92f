/*
 * Turns a service and method name into a JSON POST and returns a typed ServiceResponse instead of
 * letting request errors escape. HTTP error statuses, unreadable JSON and transport failures all
 * come back with Successful false and an error message. The URL is rebuilt from
 * ServiceConfiguration.ServerUrl on every call, so a server change applies to the next request.
 * One static HttpClient and one serializer setting are shared by all service instances.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Mobile.DOL.Common;
using Newtonsoft.Json;

namespace Mobile.SAL.Common.ServiceAccess
{
    // The one shared helper: every service call is a JSON POST to api/<service>/<method>.
    public abstract class ServiceBase
    {
        /// <summary>
        /// A request that runs past 60 seconds ends in an exception and so comes back as
        /// service_unavailable below.
        /// </summary>
        static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        static readonly JsonSerializerSettings _json = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        readonly string _service;
        readonly string _userName;
        readonly string _password;

        protected ServiceBase(string service, string userName = null, string password = null)
        {
            _service = service;
            _userName = userName;
            _password = password;
        }

        protected async Task<T> Call<T>(string method, object body = null) where T : ServiceResponse, new()
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, ServiceConfiguration.ServerUrl + "api/" + _service + "/" + method);
                // A null body is sent as "{}", and null properties of any body are left out of the
                // JSON.
                request.Content = new StringContent(JsonConvert.SerializeObject(body ?? new object(), _json), Encoding.UTF8, "application/json");
                Authorize(request, _userName, _password);
                using (HttpResponseMessage response = await _http.SendAsync(request).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    T result = null;
                    // An error status becomes a code such as http_404 for a 404 reply; a success
                    // status leaves problem null.
                    string problem = response.IsSuccessStatusCode ? null : "http_" + (int)response.StatusCode;
                    // Unreadable JSON keeps an HTTP code if one was set, else becomes
                    // invalid_response, and the parser's message replaces the body text.
                    try { result = JsonConvert.DeserializeObject<T>(text, _json); }
                    catch (JsonException ex) { problem = problem ?? "invalid_response"; text = ex.Message; }
                    // An empty or "null" body deserializes to null, so a fresh T stands in.
                    result = result ?? new T();
                    if (problem != null)
                    {
                        result.Successful = false;
                        // Messages sent by the server are kept; a generic one is added only when
                        // there are none.
                        if (result.Messages == null || result.Messages.Count == 0)
                        {
                            result.Messages = new List<ResponseMessage> { Error(problem, response.IsSuccessStatusCode ? text : response.ReasonPhrase) };
                        }
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Messages here is the list ServiceResponse creates by default, so the collection
                // initializer adds to it.
                return new T { Successful = false, Messages = { Error("service_unavailable", ex.Message) } };
            }
        }

        // The session's bearer token when there is one, else the user's name and password.
        public static void Authorize(HttpRequestMessage request, string userName, string password)
        {
            // A bearer token, when set, wins over credentials; with neither, no Authorization
            // header is sent. Basic encodes UTF-8 "user:password", so user a and password b give
            // "YTpi".
            if (!string.IsNullOrEmpty(ServiceConfiguration.BearerAuthToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ServiceConfiguration.BearerAuthToken);
            }
            else if (!string.IsNullOrEmpty(userName))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password)));
            }
        }

        static ResponseMessage Error(string code, string message)
        {
            return new ResponseMessage { Code = code, IsError = true, Messages = { message } };
        }
    }
}
