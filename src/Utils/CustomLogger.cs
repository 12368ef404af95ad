/*
 * Each message is written as a coloured rich-text tag followed by the text, and the context object
 * is passed to Unity's Debug so the console can point at it. Every level has a string overload and
 * a string-array overload; the array overload joins its lines with newlines and calls the string
 * one.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Utils
{
    /// <summary>
    /// Console log tagged with the name of the object that writes it, the tag coloured with a
    /// <see cref="LoggerColor"/> (rich text). Callable as CustomLogger.Log(this, ...), as this.Log(...)
    /// or through using static.
    /// </summary>
    public static class CustomLogger
    {
        public static void Log(this Object context, string message, LoggerColor color = LoggerColor.White)
            => Debug.Log(Format(context, message, color), context);

        public static void Log(this Object context, string[] messages, LoggerColor color = LoggerColor.White)
            => Log(context, string.Join("\n", messages), color);

        public static void LogWarning(this Object context, string message, LoggerColor color = LoggerColor.Yellow)
            => Debug.LogWarning(Format(context, message, color), context);

        public static void LogWarning(this Object context, string[] messages, LoggerColor color = LoggerColor.Yellow)
            => LogWarning(context, string.Join("\n", messages), color);

        public static void LogError(this Object context, string message, LoggerColor color = LoggerColor.Red)
            => Debug.LogError(Format(context, message, color), context);

        public static void LogError(this Object context, string[] messages, LoggerColor color = LoggerColor.Red)
            => LogError(context, string.Join("\n", messages), color);

        /// <summary>
        /// Success goes to Debug.Log just like Log; only its default green colour sets it apart.
        /// </summary>
        public static void LogSuccess(this Object context, string message, LoggerColor color = LoggerColor.Green)
            => Debug.Log(Format(context, message, color), context);

        public static void LogSuccess(this Object context, string[] messages, LoggerColor color = LoggerColor.Green)
            => LogSuccess(context, string.Join("\n", messages), color);

        private static string Format(Object context, string message, LoggerColor color)
        {
            // Unity's object truth test is false for null or destroyed objects, which get the tag
            // Log. A component is tagged by its type, not by its game object's name, so
            // DatabaseLanguageHandler logs as [DatabaseLanguageHandler].
            string tag = context ? (context is Component c ? c.GetType().Name : context.name) : "Log";
            return $"<color={color.ToString().ToLowerInvariant()}>[{tag}]</color> {message}";
        }
    }
}
