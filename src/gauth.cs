/*
 * Produces an HttpClient that carries Google OAuth credentials. The factory subclass builds
 * handlers that use a proxy only when one is supplied and never keep cookies. google_login first
 * runs the authorization flow for a user key synchronously, then creates a client through the same
 * factory and attaches the credential to it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;



using System.Threading;
using Microsoft.Office.Tools.Outlook;
using System.Net;
using Outlook = Microsoft.Office.Interop.Outlook;
using Google.Apis.Auth.OAuth2;
using System.Net.Http;
using Google.Apis.Http;
using Google.Apis.Auth.OAuth2.Flows;
using System.Runtime.Serialization.Json;

namespace outlook_dav {
    class proxy_google_http_client_factory : HttpClientFactory {

        readonly IWebProxy proxy;

        public proxy_google_http_client_factory(IWebProxy _proxy) {
            proxy = _proxy;
        }

        override protected HttpMessageHandler CreateHandler(CreateHttpClientArgs args) {
            var handler = new WebRequestHandler();
            handler.Proxy = proxy;
            handler.UseProxy = proxy != null;
            handler.UseCookies = false;
            return handler;
        }
    }

    public static class google_http_client_factory {

        public static ClientSecrets get_client_secrets() {
            return new ClientSecrets {
                ClientId = "YOUR_CLIENT_ID.apps.googleusercontent.com",
                ClientSecret = "YOUR_CLIENT_SECRET"
            };
        }

        /// <summary>
        /// Four scopes are requested in one consent, covering calendars, contacts, tasks and the
        /// address book listing.
        /// </summary>
        public static IEnumerable<string> get_scopes() {
            List<string> rv = new List<string>();
            rv.Add("https://www.googleapis.com/auth/calendar");
            rv.Add("https://www.googleapis.com/auth/carddav");
            rv.Add("https://www.googleapis.com/auth/tasks");
            rv.Add("https://www.google.com/m8/feeds/");         // Needed to list address books
            return rv;
        }

        private static async Task<UserCredential> google_login_async(string user) {
            var initializer = new GoogleAuthorizationCodeFlow.Initializer {
                ClientSecrets = get_client_secrets(),
                HttpClientFactory = new proxy_google_http_client_factory(null)
            };
            return  await GoogleWebAuthorizationBroker.AuthorizeAsync(
                initializer,
                get_scopes(),
                user,
                CancellationToken.None);
        }

        public static HttpClient google_login(string user) {
            // Task.Run moves the async flow onto the thread pool and .Result blocks until it
            // finishes; a failure surfaces here as an AggregateException.
            UserCredential credential = Task.Run(() => google_login_async(user)).Result;
            var httpClient = new proxy_google_http_client_factory(null).CreateHttpClient(new CreateHttpClientArgs() {
                ApplicationName = "pelbeFen Outlook DAV"
            });
            // Attaching the credential makes the client add the access token to each request and
            // refresh it when needed.
            credential.Initialize(httpClient);
            return httpClient;
        }
    }
}
