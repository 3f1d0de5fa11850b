// Stand-in for Battlehub.RTCommon.IOC (Battlehub Runtime Editor's service locator): a type-keyed
// registry where the last registered instance (or factory) of a type is the one resolved.
using System;
using System.Collections.Generic;

namespace Battlehub.RTCommon
{
    public static class IOC
    {
        private class Entry
        {
            public object Key;
            public Func<object> Get;
        }

        private static readonly Dictionary<Type, List<Entry>> s_registry = new Dictionary<Type, List<Entry>>();

        public static void Register<T>(T p_instance) => Add(typeof(T), new Entry { Key = p_instance, Get = () => p_instance });


        /// <summary>The most recent registration wins; default(T) when nothing is registered.</summary>
        public static T Resolve<T>()
        {
            Entry entry = null;
            lock (s_registry)
            {
                if (s_registry.TryGetValue(typeof(T), out List<Entry> list) && list.Count > 0)
                    entry = list[list.Count - 1];
            }
            return entry == null ? default(T) : (T)entry.Get();
        }

        /// <summary>Removes the registration of that instance; other registrations of T stay.</summary>
        public static void Unregister<T>(T p_instance)
        {
            lock (s_registry)
            {
                if (s_registry.TryGetValue(typeof(T), out List<Entry> list))
                {
                    int index = list.FindLastIndex(e => Equals(e.Key, p_instance));
                    if (index >= 0)
                        list.RemoveAt(index);
                }
            }
        }


        private static void Add(Type p_type, Entry p_entry)
        {
            lock (s_registry)
            {
                if (!s_registry.TryGetValue(p_type, out List<Entry> list))
                    s_registry[p_type] = list = new List<Entry>();
                list.Add(p_entry);
            }
        }
    }
}
