namespace DRAVETIA.Core
{
    /// <summary>
    /// State of the TaskEnumerator instance.
    /// </summary>
    public enum TaskEnumeratorState
    {
        /// <summary>
        /// The task enumerator is executing.
        /// </summary>
        Active,
        /// <summary>
        /// The task enumerator has executed all tasks and reached success state.
        /// </summary>
        Success,
        /// <summary>
        /// The task enumerator has encountered an error in a executing task.
        /// </summary>
        Error,
        /// <summary>
        /// The task enumerator has been stopped. All not executed tasks will be ignored.
        /// </summary>
        Canceled
    }
}
