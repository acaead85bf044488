/*
 * Sends each service call as a JSON POST and turns the JSON reply into a typed result or an
 * exception. Subclasses add headers in their constructors and wrap Call per method, so the method
 * name becomes the URL's last segment and the argument object's property names become the JSON
 * keys. Failures split three ways: no answer at all gives NetworkException, a body that is not a
 * JSON object gives ProtocolException, and an Error field goes to HandleServerError and otherwise
 * becomes a ServerException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PluginCore.RPC
{
    /// <summary>
    /// Calls a service method as HTTP POST to "serviceUrl/Method" with the arguments as a JSON object.
    /// The service answers {"Value": result} or, on failure, {"Error": result code, "Message": text}.
    /// </summary>
    public class BaseClient
    {
        protected readonly string ServiceUrl;
        /// <summary>
        /// Sent with every request; subclasses fill this in their constructors.
        /// </summary>
        protected readonly Dictionary<string, string> Headers = new Dictionary<string, string>();

        /// <summary>
        /// In milliseconds; the default of 100000 is 100 seconds.
        /// </summary>
        public int TimeoutMilis { get; set; } = 100000;

        public BaseClient(string serviceUrl)
        {
            ServiceUrl = serviceUrl;
        }

        /// <summary>
        /// Lets a client throw its own exception for a server error; false when not handled.
        /// </summary>
        public virtual bool HandleServerError(string result, string message)
        {
            return false;
        }

        protected T Call<T>(string method, object args)
        {
            string answer;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ServiceUrl.TrimEnd('/') + "/" + method);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = TimeoutMilis;
                foreach (KeyValuePair<string, string> header in Headers)
                {
                    request.Headers[header.Key] = header.Value;
                }

                // The body is the argument object as UTF-8 JSON, e.g. new { buildingId = 5 }
                // becomes {"buildingId":5}.
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(args));
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }

                using (WebResponse response = request.GetResponse())
                {
                    answer = ReadAnswer(response);
                }
            }
            catch (WebException exception) when (exception.Response != null)
            {
                // The server answered with an error status: its answer tells the error
                answer = ReadAnswer(exception.Response);
            }
            catch (WebException exception)
            {
                // Raised when there was no HTTP response at all, such as after a timeout or a
                // refused connection.
                throw new NetworkException("Could not reach " + ServiceUrl + ": " + exception.Message, exception);
            }

            JObject reply;
            try
            {
                reply = JObject.Parse(answer);
            }
            catch (JsonException exception)
            {
                throw new ProtocolException("Unexpected answer from " + ServiceUrl + "/" + method, exception);
            }

            // An Error field wins even when a Value is also present.
            string error = (string)reply["Error"];
            if (error != null)
            {
                string message = (string)reply["Message"];
                if (!HandleServerError(error, message))
                {
                    throw new ServerException(error, message, null, null);
                }
                // Reached only when an override handled the error without throwing.
                return default(T);
            }

            JToken value = reply["Value"];
            // A missing Value gives default(T), e.g. null for a class or 0 for int.
            return value == null ? default(T) : value.ToObject<T>();
        }

        private static string ReadAnswer(WebResponse response)
        {
            // Always read as UTF-8, whatever charset the response declares.
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        public class ServerException : Exception
        {
            /// <summary>
            /// The error code from the answer's Error field.
            /// </summary>
            public readonly string Result;

            public ServerException(string result, string message, object details, Exception innerException) : base(message, innerException)
            {
                Result = result;
            }
        }

        public class ProtocolException : Exception
        {
            public ProtocolException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        public class NetworkException : Exception
        {
            public NetworkException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }
    }
}
