namespace DRAVETIA.API
{
    /// <summary>
    /// Possible HTTP methods supported by the Api.
    /// </summary>
    public enum APIMethod
    {
        /// <summary>
        /// Declaration order gives these values 0 to 3.
        /// </summary>
        GET,
        POST,
        PUT,
        DELETE
    }
}
