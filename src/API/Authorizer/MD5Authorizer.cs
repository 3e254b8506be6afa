using System;
using System.Security.Cryptography;
using System.Text;

namespace DRAVETIA.API.Authorizer
{
    /// <summary>
    /// Signs a request with the lowercase hex MD5 of its full URL followed by its body.
    /// </summary>
    public class MD5Authorizer : IAuthorizer
    {
        public string BuildToken(string url, string body)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(url + (body ?? ""))));
        }
    }
}
