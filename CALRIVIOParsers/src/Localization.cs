using System;
using System.Collections.Generic;

namespace CALRIVIO.UILayout
{
    /// <summary>A named set of display texts; each public KUIPrimitive field is one text, its default in the initializer.</summary>
    public abstract class LocalizationCollection
    {
        public abstract string Name { get; }
    }

    /// <summary>Gives each collection once, with its default texts.</summary>
    public class LocalizationLoader
    {
        private readonly Dictionary<Type, LocalizationCollection> Loaded = new Dictionary<Type, LocalizationCollection>();

        public T Load<T>() where T : LocalizationCollection, new()
        {
            lock (Loaded)
            {
                if (!Loaded.TryGetValue(typeof(T), out var loc))
                    Loaded[typeof(T)] = loc = new T();
                return (T)loc;
            }
        }
    }
}
