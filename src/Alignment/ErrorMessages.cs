using System;
using System.Text.RegularExpressions;

namespace Alignment
{
    /// <summary>
    /// Helpers that shorten exception messages for display.
    /// </summary>
    public static class ErrorMessages
    {
        /// <summary>
        /// Produce a short human-readable message for an exception, suitable for
        /// showing to the user.
        ///
        /// Revit's API often throws exceptions whose .Message is a wall of text with the
        /// real cause buried inside. For example:
        ///   "View creation failed. Action cycle conflict between applying template
        ///    properties to views and deleting those views from the document.. Element
        ///    Ids: 1283296; 1283334;1283371; 1283408; 1283546"
        ///
        /// This cuts the message at the first "Element Id:" / "Element Ids:" tail.
        /// </summary>
        public static string SummarizeException(Exception ex)
        {
            // A null exception gives an empty string, not a message.
            if (ex == null) return string.Empty;
            return SummarizeMessage(ex.Message ?? string.Empty, ex.GetType().Name);
        }

        /// <summary>
        /// Same as above but for string-only inputs (useful when you've already extracted
        /// a message and don't have the full exception).
        /// </summary>
        public static string SummarizeMessage(string rawMessage, string exceptionTypeName = null)
        {
            // Null input becomes empty, and empty input comes back unchanged.
            if (string.IsNullOrEmpty(rawMessage)) return rawMessage ?? string.Empty;

            // Regex catches the trailing junk: " Element Id:", " Element Ids:",
            // optionally followed by an integer or a separator-separated list of
            // integers (no anchor \u2192 find-anywhere).
            var match = ElementIdSuffixRegex.Match(rawMessage);
            // With no element-id tail, the message is returned as is.
            if (!match.Success)
            {
                return rawMessage;
            }

            // Truncate at the match. Everything from "Element Id" onward is what the
            // user doesn't need.
            string prefix = rawMessage.Substring(0, match.Index);

            // If "View creation failed" appears after other text, keep only the text
            // before it.
            int failedIdx = prefix.LastIndexOf("View creation failed", StringComparison.OrdinalIgnoreCase);
            // The cut happens only when the phrase is not at the start. At index 0 the prefix is
            // left unchanged.
            if (failedIdx > 0)
            {
                prefix = prefix.Substring(0, failedIdx);
            }

            // The separators are trimmed so the added period does not follow a stray ":" or ";".
            prefix = prefix.TrimEnd(' ', '\t', '\r', '\n', ':', ';', ',');

            // "Name is already in use Element Id: 42" gives "Name is already in use.". A prefix
            // under 8 characters, such as "Failed", falls back instead.
            if (prefix.Length >= 8)
            {
                return prefix + ".";
            }

            // If the prefix is too short to be informative on its own, fall back to the
            // exception type name or a generic message.
            if (!string.IsNullOrEmpty(exceptionTypeName))
            {
                return "Revit rejected the operation (" + exceptionTypeName + ").";
            }
            return "Revit rejected the operation.";
        }

        // Match " Element Id:" or " Element Ids:" optionally followed by an integer or
        // a separator-separated list of integers (comma, semicolon, whitespace).
        private static readonly Regex ElementIdSuffixRegex = new Regex(
            @"\s+Element\s+Ids?\s*:?[\s\d,;]*",
            RegexOptions.IgnoreCase);
    }
}
