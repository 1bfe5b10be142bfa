using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace SELDANOR.Common.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The messages of the exception and of all its inner exceptions, one per line.
        /// </summary>
        public static string GetAllMessages(this Exception ex)
        {
            var builder = new StringBuilder();
            for (var current = ex; current != null; current = current.InnerException)
            {
                builder.AppendLine(current.Message);
            }
            return builder.ToString();
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// Replaces each [Name] whose name is a key of the values with that value, until none is
        /// left (a value may name another).
        /// </summary>
        public static string SolveExpression(this string text, Dictionary<string, string> values)
        {
            if (string.IsNullOrEmpty(text) || values == null)
                return text;

            for (int depth = 0; depth < 10; depth++)
            {
                string solved = Regex.Replace(text, @"\[(.*?)\]", m =>
                {
                    string value;
                    return values.TryGetValue(m.Groups[1].Value, out value) ? value ?? string.Empty : m.Value;
                });
                if (solved == text)
                    break;
                text = solved;
            }
            return text;
        }

        public static string EscapeXML(this string text)
        {
            return string.IsNullOrEmpty(text) ? text : SecurityElement.Escape(text);
        }
    }
}
