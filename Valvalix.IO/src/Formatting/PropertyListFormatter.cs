using System;
using System.Linq;

namespace Valvalix.IO.Formatting
{
    /// <summary>
    /// Format a collection of properties (name and value tuples)
    /// to represent it in a human readable string.
    /// </summary>
    public static class PropertyListFormatter
    {
        /// <summary>
        /// Applied only when a null prefix is passed, or by the params-only overload. The other
        /// overloads default prefix and suffix to "", which adds no brackets.
        /// </summary>
        public static string defaultPrefix => "(";
        public static string defaultSuffix => ")";
        /// <summary>
        /// The indent overloads use a newline plus the repeated indent as the separator instead.
        /// For example, indent "  " with count 2 gives "\n    ", so every entry after the first
        /// starts on its own indented line. The first entry gets only what the prefix supplies. A
        /// negative indentCount throws in both indent overloads.
        /// </summary>
        public static string defaultSeparator => ", ";
        /// <summary>
        /// A null name or value prints as empty, e.g. ("id", null) gives "id: ".
        /// </summary>
        public static Func<(string, object), string> defaultFormatter => p => string.Format("{0}: {1}", p.Item1, p.Item2);

        /// <summary>
        /// Only null falls back to a default; an empty string is kept as given. For example,
        /// Format(", ", null, "", "", ("a", 1), ("b", 2)) gives "a: 1, b: 2", while Format(("a",
        /// 1), ("b", 2)) gives "(a: 1, b: 2)". A null properties array throws from Select. An empty
        /// array yields just prefix plus suffix, e.g. "()" with the defaults.
        /// </summary>
        private static string FormatInternal((string, object)[] properties, string separator = null, Func<(string name, object value), string> formatter = null,
            string prefix = null, string suffix = null)
            => (prefix ?? defaultPrefix) + string.Join(separator ?? defaultSeparator, properties.Select(p => (formatter ?? defaultFormatter)(p))) + (suffix ?? defaultSuffix);

        /// <summary>
        /// Format the given properties into a human readable string.
        /// </summary>
        /// <param name="properties">The list of properties (name and value).</param>
        /// <param name="formatter">A function that format each property value into a string. A default function can be used.</param>
        /// <param name="separator">The string used to separate each property value. A default value can be used.</param>
        /// <param name="prefix">The string used at the beginning of the property list. A default value can be used.</param>
        /// <param name="suffix">The string used at the end of the property list. A default value can be used.</param>
        /// <returns>The formatted property list.</returns>
        public static string Format(string separator, Func<(string name, object value), string> formatter = null,
            string prefix = "", string suffix = "", params (string name, object value)[] properties)
            => FormatInternal(properties, separator, formatter, prefix, suffix);

        /// <summary>
        /// Format the given properties into a human readable string (with the indent string in the prefix and separator).
        /// </summary>
        /// <param name="properties">The list of properties (name and value).</param>
        /// <param name="formatter">A function that format each property value into a string. A default function can be used.</param>
        /// <param name="indent">The string used as indentation.</param>
        /// <param name="indentCount">How many times the indentation string is concatenated.</param>
        /// <param name="prefix">The string used at the beginning of the property list. A default value can be used.</param>
        /// <param name="suffix">The string used at the end of the property list. A default value can be used.</param>
        /// <returns>The formatted property list.</returns>
        public static string Format(string indent, int indentCount, Func<(string name, object value), string> formatter = null,
            string prefix = "", string suffix = "", params (string name, object value)[] properties)
            => FormatInternal(properties, '\n' + string.Join(string.Empty, Enumerable.Repeat(indent, indentCount)), formatter, prefix, suffix);

        /// <summary>
        /// Format the given properties into a human readable string (with the indent character in the prefix and separator).
        /// </summary>
        /// <param name="properties">The list of properties (name and value).</param>
        /// <param name="formatter">A function that format each property value into a string. A default function can be used.</param>
        /// <param name="indentChar">The character used as indentation.</param>
        /// <param name="indentCount">How many times the indentation character is concatenated.</param>
        /// <param name="prefix">The string used at the beginning of the property list. A default value can be used.</param>
        /// <param name="suffix">The string used at the end of the property list. A default value can be used.</param>
        /// <returns>The formatted property list.</returns>
        public static string Format(char indentChar, int indentCount, Func<(string name, object value), string> formatter = null,
            string prefix = "", string suffix = "", params (string name, object value)[] properties)
            => FormatInternal(properties, '\n' + new string(indentChar, indentCount), formatter, prefix, suffix);

        /// <summary>
        /// Format the given properties into a human readable string (using the default options).
        /// </summary>
        /// <param name="properties">The list of properties (name and value).</param>
        /// <returns>The formatted property list.</returns>
        public static string Format(params (string name, object value)[] properties)
            => FormatInternal(properties, defaultSeparator, defaultFormatter, defaultPrefix, defaultSuffix);
    }
}
