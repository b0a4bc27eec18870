/*
 * Sends JSON requests to a base URL with a Basic authorization header and deserializes the JSON
 * reply into the caller's type. Post and Get each append the request path to the base URL,
 * serialize the body without null properties, log the exchange and return the HTTP status code. A
 * WebException becomes a status code with a default response; other exceptions reach the caller.
 */
using Fennerex.Components.Diagnostics;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Text;
using System.IO;

namespace DWS
{
    public class RestClient
    {
        /// <summary>
        /// The base URL and request path are joined with no separator, so one of them must supply
        /// the slash between them.
        /// </summary>
        private string url, username, password;
        private AuthorizationMode authorizationMode;
        private string contentType = "application/json";

        /// <summary>
        /// Defaults to the only mode GetAuthorization accepts.
        /// </summary>
        public RestClient(string url, string username, string password, AuthorizationMode authorizationMode = AuthorizationMode.BASIC_AUTH)
        {
            this.url = url;
            this.username = username;
            this.password = password;
            this.authorizationMode = authorizationMode;
        }

        /// <summary>
        /// For username "u" and password "p", the ISO-8859-1 bytes of "u:p" encode to "Basic dTpw".
        /// Any other mode throws before a request is sent.
        /// </summary>
        private string GetAuthorization()
        {
            if (authorizationMode == AuthorizationMode.BASIC_AUTH)
                return string.Format("Basic {0}", Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password)));
            else
                throw new Exception(string.Format("Unknown authorizationmode {0}", authorizationMode.ToString()));
        }


        public HttpStatusCode Post<T>(string urlRequest, object body, out T response)
        {
            string uri = string.Format("{0}{1}",url,urlRequest);
            var request = (HttpWebRequest)WebRequest.Create(uri);

            // Set authorization header
            request.Headers.Add(HttpRequestHeader.Authorization, GetAuthorization());

            request.ContentType = contentType;
            request.Method = "POST";

            // A null body serializes to the text null, which is still written as the request body.
            var json = JsonConvert.SerializeObject(body, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
           
            try
            {
                // The writer is disposed before GetResponse so the request body is complete when
                // the response is requested.
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(json);
                }


                // For error statuses GetResponse throws a WebException, so only non-error replies
                // reach this block.
                using (var httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = httpResponse.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string responseText = reader.ReadToEnd();
                        Fennerex.Components.Diagnostics.Logger.WriteLine(string.Format("Post [request:{0} body: {1} response: {2}]", uri, body, responseText));
                        response = JsonConvert.DeserializeObject<T>(responseText);
                        return httpResponse.StatusCode;
                    }
                }
            }
            catch (WebException ex)
            {
                // Disposes the error response when the catch block ends, after its status code has
                // been read.
                using var errorResponse = ex.Response;
                response = default(T);

                if (ex.Response != null)
                    Fennerex.Components.Diagnostics.Logger.WriteLine(string.Format("Post [request:{0} body: {1}] - {2}, statusCode:{3}, ", uri, json, ex.Message, ((HttpWebResponse)ex.Response).StatusCode));
                else
                    Fennerex.Components.Diagnostics.Logger.WriteLine(string.Format("Post [request:{0} body: {1}] - {2} ", uri, json, ex.Message));

                // When no response exists, such as a connection that never completes, Post reports
                // NotFound.
                return ex.Response != null ? ((HttpWebResponse)ex.Response).StatusCode : HttpStatusCode.NotFound;
            }
        }

        /// <summary>
        /// Same flow as Post, but the body is only serialized and logged, never sent.
        /// </summary>
        public HttpStatusCode Get<T>(string urlRequest, object body, out T response)
        {
            string uri = string.Format("{0}{1}", url, urlRequest);
            var request = (HttpWebRequest)WebRequest.Create(uri);

            // Set authorization header
            request.Headers.Add(HttpRequestHeader.Authorization, GetAuthorization());

            request.ContentType = contentType;
            request.Method = "GET";

            var json = JsonConvert.SerializeObject(body, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

            try
            {
                // A GET request refuses a body, so none is written for it; the body is only
                // logged.
                if (body != null && request.Method != "GET")
                {
                    using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                    {
                        streamWriter.Write(json);
                    }
                }

                using (var httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = httpResponse.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string responseText = reader.ReadToEnd();

                        Fennerex.Components.Diagnostics.Logger.WriteLine(string.Format("Get [request:{0} body: {1} response: {2}]", uri, body, responseText));

                        response = JsonConvert.DeserializeObject<T>(responseText);
                        return httpResponse.StatusCode;
                    }
                }
            }
            catch (WebException ex)
            {
                using var errorResponse = ex.Response;
                response = default(T);
                // Without a response Get reports InternalServerError, unlike Post.
                var statusCode = ex.Response != null ? ((HttpWebResponse)ex.Response).StatusCode : HttpStatusCode.InternalServerError ;
                Fennerex.Components.Diagnostics.Logger.WriteLine(string.Format("Get [request:{0} body: {1}] - {2}, statusCode: {3}]", uri, json, ex.Message, statusCode));
                return statusCode;
                
            }
        }

    }
}
