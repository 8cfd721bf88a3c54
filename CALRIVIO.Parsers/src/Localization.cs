using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.UILayout
{
    /// <summary>A named set of display texts; each public KUIPrimitive field is one text, its default in the initializer.</summary>
    public abstract class LocalizationCollection
    {
        public abstract string Name { get; }
    }

    /// <summary>
    /// Gives each collection once: its default texts, overridden by the locale's texts for it
    /// ({collection Name: {field: text}}).
    /// </summary>
    public class LocalizationLoader
    {
        private readonly Dictionary<Type, LocalizationCollection> Loaded = new Dictionary<Type, LocalizationCollection>();
        private readonly Dictionary<string, Dictionary<string, string>> Locale;

        public LocalizationLoader(Dictionary<string, Dictionary<string, string>> locale = null)
        {
            Locale = locale;
        }

        public T Load<T>() where T : LocalizationCollection, new()
        {
            lock (Loaded)
            {
                if (!Loaded.TryGetValue(typeof(T), out var loc))
                {
                    Loaded[typeof(T)] = loc = new T();
                    if (Locale != null && Locale.TryGetValue(loc.Name, out var texts))
                        foreach (var field in Texts(loc))
                            if (texts.TryGetValue(field.Name, out var text))
                                field.SetValue(loc, new KUIPrimitive(text));
                }
                return (T)loc;
            }
        }

        /// <summary>The text fields of a collection.</summary>
        public static IEnumerable<FieldInfo> Texts(LocalizationCollection loc) =>
            loc.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Where(x => x.FieldType == typeof(KUIPrimitive));
    }
}
