using System.Collections.Generic;

namespace DRAVETIA.API
{
    /// <summary>
    /// Sends requests to Settings.APIServerURL with Settings.HttpRequestTimeout and a JSON content
    /// type, each returning its running task.
    /// </summary>
    public static class APIManager
    {
        public static APITask Get(string path, APIRequest.StateChangeHandle handler, IAuthorizer authorizer)
        {
            return Builder(APIMethod.GET, path, handler, authorizer).Build().Send();
        }

        public static APITask Get(string path, Dictionary<string, string> parameters, APIRequest.StateChangeHandle handler, IAuthorizer authorizer)
        {
            return Builder(APIMethod.GET, path, handler, authorizer).SetParameters(parameters).Build().Send();
        }

        public static APITask Post(string path, string body, APIRequest.StateChangeHandle handler, IAuthorizer authorizer)
        {
            return Builder(APIMethod.POST, path, handler, authorizer).SetBody(body).Build().Send();
        }

        public static APITask Put(string path, string body, Dictionary<string, string> parameters, APIRequest.StateChangeHandle handler, IAuthorizer authorizer)
        {
            return Builder(APIMethod.PUT, path, handler, authorizer).SetBody(body).SetParameters(parameters).Build().Send();
        }

        private static APIRequest.APIRequestBuilder Builder(APIMethod method, string path, APIRequest.StateChangeHandle handler, IAuthorizer authorizer)
        {
            Settings settings = CytaTo.Instance.Settings;
            return APIRequest.Builder()
                .SetHost(settings.APIServerURL)
                .SetPath(path)
                .SetMethod(method)
                .SetTimeout(settings.HttpRequestTimeout)
                .AddHeader("Content-Type", "application/json")
                .SetStateChangeHandler(handler)
                .SetAuthorizer(authorizer);
        }
    }
}
