/*
 * Formats (label, value) pairs as "label: value" items, joined by a separator and wrapped in a
 * prefix and suffix. Every overload funnels into FormatInternal, which falls back to a default
 * only for a null argument. The overloads with optional parameters default prefix and suffix to
 * non-null empty strings, so only the params-only overload adds parentheses.
 */
using System;
using System.Linq;

namespace Valvalix.HardwareAPI
{
    internal static class PropertyListFormatter
    {
        public static string defaultPrefix
        {
            get
            {
                return "(";
            }
        }

        public static string defaultSuffix
        {
            get
            {
                return ")";
            }
        }

        public static string defaultSeparator
        {
            get
            {
                return ", ";
            }
        }

        public static Func<(string label, object value), string> defaultFormatter
        {
            get
            {
                return (((string label, object value) p) => string.Format("{0}: {1}", p.label, p.value));
            }
        }

        /// <summary>
        /// With all defaults, ("A", 1) and ("B", 2) give "(A: 1, B: 2)"; an empty array gives just
        /// prefix plus suffix, "()".
        /// </summary>
        private static string FormatInternal((string label, object value)[] properties, string separator = null, Func<(string label, object value), string> formatter = null, string prefix = null, string suffix = null) =>
            (prefix ?? defaultPrefix) +
                string.Join(separator ?? defaultSeparator, from p in properties
                                                             select (formatter ?? defaultFormatter).Invoke(p)) +
            (suffix ?? defaultSuffix);

        public static string Format(string separator, Func<(string label, object value), string> formatter = null, string prefix = "", string suffix = "", params (string label, object value)[] properties)
        {
            return FormatInternal(properties, separator, formatter, prefix, suffix);
        }

        public static string Format(string indent, int indentCount, Func<(string label, object value), string> formatter = null, string prefix = "", string suffix = "", params (string label, object value)[] properties)
        {
            // The separator is a newline plus the indent repeated: indent "  " with count 2 gives
            // "\n    ". It goes only between items, so the first item gets no indent.
            return FormatInternal(properties, "\n" + string.Join(string.Empty, Enumerable.Repeat(indent, indentCount)), formatter, prefix, suffix);
        }

        public static string Format(char indentChar, int indentCount, Func<(string label, object value), string> formatter = null, string prefix = "", string suffix = "", params (string label, object value)[] properties)
        {
            // Same, built from one character: '\t' and 1 give "\n\t".
            return FormatInternal(properties, "\n" + new string(indentChar, indentCount), formatter, prefix, suffix);
        }

        public static string Format(params (string label, object value)[] properties)
        {
            return FormatInternal(properties, defaultSeparator, defaultFormatter, defaultPrefix, defaultSuffix);
        }
    }
}
