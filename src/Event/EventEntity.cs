using DRAVETIA.Core;

namespace DRAVETIA.Event
{
    /// <summary>
    /// Base of every event: its name, its schema version and its parameters (AsDictionary).
    /// </summary>
    public abstract class EventEntity<T> : Params where T : EventEntity<T>
    {
        protected EventEntity(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        protected abstract int Version { get; }

        internal int GetVersion()
        {
            return Version;
        }
    }

    /// <summary>
    /// An event made of a name and its parameters.
    /// </summary>
    public sealed class EventBasic : EventEntity<EventBasic>
    {
        public EventBasic(string name, System.Collections.Generic.Dictionary<string, object> parameters) : base(name)
        {
            foreach (var parameter in parameters)
            {
                AddParam(parameter.Key, parameter.Value);
            }
        }

        protected override int Version
        {
            get { return 1; }
        }
    }
}
