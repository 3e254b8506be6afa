namespace DRAVETIA.API
{
    /// <summary>
    /// Interface for an Api authorizer
    /// </summary>
    public interface IAuthorizer
    {
        /// <summary>
        /// Gets the Api Authorization header.
        /// </summary>
        /// <param name="url">URL.</param>
        /// <param name="body">Body.</param>
        string BuildToken(string url, string body);
    }
}
