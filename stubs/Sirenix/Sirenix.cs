// Stand-in for Odin Inspector/Serializer: SerializedMonoBehaviour, [OdinSerialize], and Sirenix.Utilities' ForEach.
using System;
using System.Collections.Generic;

namespace Sirenix.OdinInspector
{
    /// <summary>A MonoBehaviour whose [OdinSerialize] fields (dictionaries, readonly fields) hold scene data.</summary>
    public abstract partial class SerializedMonoBehaviour : UnityEngine.MonoBehaviour
    {
    }
}

namespace Sirenix.Serialization
{
    /// <summary>Marks a field as serialized scene data, readonly fields included.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed partial class OdinSerializeAttribute : Attribute
    {
    }
}

namespace Sirenix.Utilities
{
    public static partial class LinqExtensions
    {
        /// <summary>Runs the action on every element at once and returns the source.</summary>
        public static IEnumerable<T> ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
            return source;
        }
    }
}
