/*
 * Keeps a lock-guarded in-memory queue of JSON-serializable items and stores it in a per-name file
 * under the key "queue". The constructor parses the stored JSON array and rebuilds each element
 * with FromDictionary. Enqueue and Dequeue change only memory, so callers must call Save for
 * changes to survive a restart. Save writes the whole queue as one JSON array, replacing what was
 * stored.
 */
using DRAVETIA.LocalPrefs;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DRAVETIA.Core
{
    /// <summary>
    /// The parameterless constructor lets loading create blank items and fill them from
    /// dictionaries.
    /// </summary>
    public class FileQueue<T>
        where T : IJsonSerializable<T>, new()
    {
        private readonly ILocalPrefs Prefs;

        /// <summary>
        /// Guards the queue in each member; Save holds it only while building the string, so the
        /// file write happens outside the lock.
        /// </summary>
        private readonly object queueLock = new object();
        private readonly Queue<T> queue = new Queue<T>();

        public FileQueue(string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name), "Queue name cannot be null or empty");
            }
            try
            {
                // The file lives in the persistent data path as "dravetia.<name>".
                Prefs = new FileLocalPrefs(String.Format(Application.persistentDataPath + "/dravetia.{0}", name));
            }
            catch (Exception e)
            {
                Logger.LogError(String.Format("Failed to initialize FileQueue. Excetion was: {0}", e.Message));
            }

            // A missing key falls back to "[]", so a first run starts with an empty queue.
            var savedItems = Extensions.StringExtensions.JsonDeserialize<List<object>>(Prefs.GetString("queue", "[]"));
            if (savedItems.Count > 0)
            {
                // Each saved element is expected to be a JSON object, which MiniJSON returns as a
                // Dictionary<string, object>.
                foreach (Dictionary<string, object> item in savedItems)
                {
                    queue.Enqueue(new T().FromDictionary(item));
                }
            }
        }

        public int Count
        {
            get
            {
                lock (queueLock)
                {
                    return queue.Count;
                }
            }
        }

        public T Peek()
        {
            lock (queueLock)
            {
                // Throws InvalidOperationException on an empty queue, as Queue<T>.Peek does;
                // Dequeue behaves the same way.
                return queue.Peek();
            }
        }

        public void Enqueue(T obj)
        {
            lock (queueLock)
            {
                queue.Enqueue(obj);
            }
        }

        public T Dequeue()
        {
            lock (queueLock)
            {
                return queue.Dequeue();
            }
        }

        public void Save()
        {
            var serialized = new StringBuilder("");
            lock (queueLock)
            {
                foreach (T item in queue)
                {
                    serialized.Append(item.ToJson() + ",");
                }
            }

            // Drops the trailing comma: two items give "[a,b]", and an empty queue gives "[]".
            Prefs.SetString("queue", "[" + serialized.ToString(0, serialized.Length == 0 ? 0 : serialized.Length - 1) + "]");
            Prefs.Save(true);
        }
    }
}
