/*
 * Describes an HTTP request that is assembled through a fluent builder and run as a Unity
 * coroutine that reports its state to a callback. APIRequest.Builder() returns an
 * APIRequestBuilder whose setters fill its properties. Build checks host, method and timeout, then
 * the private constructor copies them into readonly fields. Send wraps the request in an APITask
 * that drives Coroutine: it signs the request when an authorizer is set, yields an active status,
 * sends a UnityWebRequest, yields progress while it runs and ends with a success or error
 * response. The string extensions at the end supply UTF-8 body encoding, MiniJSON parsing and
 * lenient enum parsing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using DRAVETIA.Core;
using DRAVETIA.Core.Extensions;
using UnityEngine;
using UnityEngine.Networking;

namespace DRAVETIA.API
{
    public sealed class APIRequest
    {
        /// <summary>
        /// Receives every status the coroutine produces: the active status, each progress update,
        /// and the final success or error.
        /// </summary>
        public delegate void StateChangeHandle(APIResponse<string, string> apiResponse);

        /// <summary>
        /// When null, AuthorizeRequest adds no header.
        /// </summary>
        public readonly IAuthorizer Authorizer;

        public readonly APIMethod Method;

        /// <summary>
        /// Used as given and joined to Path with one '/', so a trailing slash here would double it;
        /// SetPath strips one leading slash from Path.
        /// </summary>
        public readonly string Host;

        public readonly string Path;

        public readonly string Body;

        /// <summary>
        /// Never null after construction, because the constructor falls back to an empty
        /// dictionary.
        /// </summary>
        public readonly Dictionary<string, string> Headers;

        /// <summary>
        /// May be null, in which case BuildRequestURL adds no query string.
        /// </summary>
        public readonly Dictionary<string, string> Parameters;

        /// <summary>
        /// Passed to UnityWebRequest.timeout, which is in seconds; Build rejects zero or less.
        /// </summary>
        public readonly int Timeout;

        /// <summary>
        /// Never null: a no-op handler replaces a missing one, so Coroutine calls it without
        /// checks.
        /// </summary>
        internal readonly StateChangeHandle StateChangeHandler;

        /// <summary>
        /// Headers and Parameters are copied so later builder changes do not affect this request.
        /// Parameters stays null when the builder never set it; Headers then starts empty, so
        /// AuthorizeRequest can add its header.
        /// </summary>
        private APIRequest(APIRequestBuilder builder)
        {
            Host = builder.Host;
            // Build has already checked HasValue, so .Value cannot throw here.
            Method = builder.Method.Value;
            Path = builder.Path;
            Body = builder.Body;
            Timeout = builder.Timeout;
            if (!(builder.Authorizer is null))
            {
                Authorizer = builder.Authorizer;
            }
            if (!(builder.Headers is null))
            {
                Headers = new Dictionary<string, string>(builder.Headers);
            }
            else
            {
                Headers = new Dictionary<string, string>();
            }
            if (!(builder.Parameters is null))
            {
                Parameters = new Dictionary<string, string>(builder.Parameters);
            }
            if (!(builder.StateChangeHandler is null))
            {
                StateChangeHandler = builder.StateChangeHandler;
            }
            else
            {
                StateChangeHandler = (APIResponse<string, string> obj) => { };
            }
        }

        /// <summary>
        ///     Perform the request described by this instance.
        /// </summary>
        /// <returns></returns>
        public APITask Send()
        {
            // Each call hands a new enumerator from Coroutine to a new APITask created with
            // autoStart true, so sending twice runs the whole request twice.
            return new APITask(this);
        }


        internal IEnumerator<APIResponse<string, string>> Coroutine()
        {
            // A fresh status per run, so the progress set below does not touch the shared static
            // Active instance.
            var status = APIResponse<string, string>.CreateActive();
            // Signing runs before the headers are copied onto the web request below, so the
            // authorizer header is included.
            AuthorizeRequest();
            StateChangeHandler(status);
            // The first yield reports the active state before any network work starts.
            yield return status;

            // The using block disposes the UnityWebRequest after the final yield, or earlier if
            // the enumerator is disposed.
            using (var www = new UnityWebRequest())
            {
                www.url = BuildRequestURL();
                // Format "F" sends the enum member's name as the HTTP verb.
                www.method = Method.ToString("F");
                www.downloadHandler = new DownloadHandlerBuffer();
                // A null or empty body gets no upload handler, so no body is sent.
                if (!String.IsNullOrEmpty(Body))
                {
                    www.uploadHandler = new UploadHandlerRaw(Body.ToByteArray());
                }

                if (Headers != null && Headers.Count > 0)
                {
                    foreach (KeyValuePair<string, string> entry in Headers)
                    {
                        www.SetRequestHeader(entry.Key, entry.Value);
                    }
                }
                www.timeout = Timeout;
                Logger.LogInfo(
                    $"{www.method} {www.url}" +
                    $"\n\n{Body}\n"
                );
                // While the request runs, every resumption pushes the same status object with an
                // updated progress value to the handler.
                var operation = www.SendWebRequest();
                while (!www.isDone)
                {
                    StateChangeHandler(status.SetProgress(operation.progress));
                    yield return status;
                }

                // Transport failures and HTTP codes of 400 or more both count as errors; the text
                // then comes from UnityWebRequest.error and the downloaded body is not read.
                if (www.isNetworkError || www.isHttpError)
                {
                    status = APIResponse<string, string>.CreateError(www.responseCode, www.error);
                }
                else
                {
                    status = APIResponse<string, string>.CreateSuccess(www.responseCode, www.downloadHandler.text);
                }

                // The final status is both passed to the handler and yielded, so the handler and
                // the enumerator's reader see the same result.
                StateChangeHandler(status);
                yield return status;

            }
        }

        /// <summary>
        /// Signs the full URL plus body. Sending the same request again replaces the header.
        /// </summary>
        private void AuthorizeRequest()
        {
            if (!(this.Authorizer is null))
            {
                var key = Authorizer.BuildToken(BuildRequestURL(), Body);
                Logger.LogDebug("AuthorizeKey added to request headers");
                Headers["x-fr-authorizer"] = key;
            }
        }

        private string BuildRequestURL()
        {
            // Example: Host "h", Path "leaderboard/" and parameters {a:"1", b:"x y"} give
            // "h/leaderboard/?a=1&b=x%20y".
            var requestURL = $"{Host}/{Path}";
            if (Parameters != null && Parameters.Count > 0)
            {
                requestURL += "?";
                var i = 0;
                foreach (var param in Parameters)
                {
                    // Escaped, so spaces, '&', '=' or '#' in a value reach the server as sent.
                    requestURL += $"{Uri.EscapeDataString(param.Key)}={Uri.EscapeDataString(param.Value ?? "")}";
                    // The counter puts '&' between pairs but not after the last one.
                    if (++i < Parameters.Count)
                    {
                        requestURL += "&";
                    }
                }
            }

            return requestURL;
        }

        public static APIRequestBuilder Builder()
        {
            return new APIRequestBuilder();
        }

        /// <summary>
        /// Only Host, Method and a positive Timeout are required by Build; Path, Body, headers,
        /// parameters, authorizer and handler may stay unset.
        /// </summary>
        public sealed class APIRequestBuilder
        {
            internal APIRequestBuilder()
            {

            }

            internal IAuthorizer Authorizer { get; private set; }

            internal string Body { get; private set; }

            internal Dictionary<string, string> Headers { get; private set; }

            internal string Host { get; private set; }

            internal APIMethod? Method { get; private set; }

            internal Dictionary<string, string> Parameters { get; private set; }

            internal string Path { get; private set; }

            internal int Timeout { get; private set; }

            internal StateChangeHandle StateChangeHandler { get; private set; }

            public APIRequestBuilder AddHeader(string headerKey, string headerValue)
            {

                // Empty strings are rejected as well as null.
                if (string.IsNullOrEmpty(headerKey))
                {
                    throw new ArgumentNullException(nameof(headerKey), "Header name cannot be null.");
                }
                if (string.IsNullOrEmpty(headerValue))
                {
                    throw new ArgumentNullException(nameof(headerValue), "Header value cannot be null.");
                }
                if (Headers is null)
                {
                    Headers = new Dictionary<string, string>();
                }

                // Adding the same key again replaces its value rather than adding a second header.
                Headers[headerKey] = headerValue;

                return this;
            }

            /// <summary>
            /// May be called more than once; each request is independent because the constructor
            /// copies the dictionaries.
            /// </summary>
            public APIRequest Build()
            {
                if (string.IsNullOrEmpty(Host))
                {
                    throw new ArgumentException("Invalid Host in APIRequestBuilder. Expected non empty string");
                }
                if (!Method.HasValue)
                {
                    throw new ArgumentException("Invalid Method in APIRequestBuilder. Expected an APIMethod");
                }

                if (Timeout <= 0)
                {
                    throw new ArgumentException("Invalid Timeout in APIRequestBuilder. Expected int greater than zero");
                }

                return new APIRequest(this);
            }

            public APIRequestBuilder SetAuthorizer(IAuthorizer authorizer)
            {
                this.Authorizer = authorizer;
                return this;
            }

            public APIRequestBuilder SetBody(string body)
            {
                Body = body;
                return this;
            }

            public APIRequestBuilder SetHost(string host)
            {
                // Rejects null and empty at set time; Build checks again for the case where
                // SetHost was never called.
                if (string.IsNullOrEmpty(host))
                {
                    throw new ArgumentException("Invalid Host value. Expected a non empty string");
                }


                Host = host;
                return this;
            }

            public APIRequestBuilder SetMethod(APIMethod method)
            {
                Method = method;
                return this;
            }

            public APIRequestBuilder SetStateChangeHandler(StateChangeHandle stateChangeHandler)
            {
                StateChangeHandler = stateChangeHandler;
                return this;
            }

            public APIRequestBuilder SetPath(string path)
            {
                if (string.IsNullOrEmpty(path))
                {
                    throw new ArgumentException("Invalid Path value. Expected a non empty string");
                }

                // Only one leading slash is removed: "/a" becomes "a", while "//a" becomes "/a".
                if (path.StartsWith("/", StringComparison.Ordinal))
                {
                    path = path.Substring(1);
                }
                Path = path;

                return this;
            }

            public APIRequestBuilder SetParameters(Dictionary<string, string> parameters)
            {
                // Copies the caller's dictionary, so later changes to it do not reach the builder.
                Parameters = new Dictionary<string, string>(parameters);
                return this;
            }

            public APIRequestBuilder SetTimeout(int timeout)
            {
                Timeout = timeout;
                return this;
            }
        }
    }
}

namespace DRAVETIA.Core.Extensions
{
    public static class StringExtensions
    {
        public static byte[] ToByteArray(this string str)
        {
            return Encoding.UTF8.GetBytes(str);
        }

        public static T JsonDeserialize<T>(this string str)
        {
            // Returns default(T), null for reference types, when the parsed value is not a T, for
            // example when the JSON is an object but T is a list.
            if (MiniJSON.Json.Deserialize(str) is T result)
            {
                return result;
            }
            return default(T);
        }

        /// <summary>
        /// The enum member of exactly that name, else default(T); it never throws.
        /// </summary>
        public static T GetEnumFromString<T>(this string str) where T : struct, Enum
        {
            return str != null && Enum.IsDefined(typeof(T), str) ? Enum.Parse<T>(str) : default(T);
        }
    }
}
