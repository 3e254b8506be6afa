 namespace DRAVETIA
{
    /// <summary>
    /// All available environments
    /// </summary>
    public enum Environment
    {
        /// <summary>
        /// Selects which server set the library talks to.
        /// </summary>
        PRODUCTION,
        SANDBOX
    }
}
