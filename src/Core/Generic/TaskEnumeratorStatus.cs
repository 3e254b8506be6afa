namespace DRAVETIA.Core.Generic
{
    /// <summary>
    /// State of a task with its payload on success or its error otherwise. It is done in every
    /// state but Active.
    /// </summary>
    public class TaskEnumeratorStatus<T, V>
    {
        protected float _progress;

        protected TaskEnumeratorStatus(TaskEnumeratorState state, T payload, V error)
        {
            State = state;
            Data = payload;
            Error = error;
        }

        public TaskEnumeratorState State { get; private set; }

        public T Data { get; private set; }

        public V Error { get; private set; }

        public float Progress
        {
            get { return _progress; }
        }

        public bool IsSuccess
        {
            get { return State == TaskEnumeratorState.Success; }
        }

        public bool IsError
        {
            get { return State == TaskEnumeratorState.Error; }
        }

        public bool IsCanceled
        {
            get { return State == TaskEnumeratorState.Canceled; }
        }

        public bool IsDone
        {
            get { return State != TaskEnumeratorState.Active; }
        }
    }
}
