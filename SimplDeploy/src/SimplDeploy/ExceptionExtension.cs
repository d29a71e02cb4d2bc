/*
 * Turns an exception and its chain of inner exceptions into one message string. The technical form
 * shows types, indentation and a stack trace; the user form shows one details block per level.
 * Both forms are prefixed by an intro.
 */
using System;

namespace SimplDeploy
{
    public static class ExceptionExtension
    {
        public static string GetFullTechnicalExceptionMessage(this Exception exception, string intro = null)
        {
            string result = "";
            string indent = "";
            var innermostTrace = "";
            while (exception != null)
            {
                result += $"{indent}Exception of type [{exception.GetType()}] was thrown '{exception.Message}'.\r\n";
                indent += "    ";
                // Keeps the trace of the deepest exception that has one, since ?? keeps the
                // earlier trace when an inner exception's trace is null.
                innermostTrace = exception.StackTrace ?? innermostTrace;
                exception = exception.InnerException;
            }

            result += $"\r\n\r\nTrace of the innermost exception:\r\n{innermostTrace}";
            return AddIntro(result, intro);
        }

        public static string GetFullUserExceptionMessage(this Exception exception, string intro)
        {
            string result = "";
            while (exception != null)
            {
                // Each level is appended after a blank line, so the result starts with two line
                // breaks.
                result = $"{result}\r\n\r\nDetails ({exception.GetType()}):\r\n{exception.Message}";
                exception = exception.InnerException;
            }
            return AddIntro(result, intro);
        }

        private static string AddIntro(string message, string intro)
        {
            if (string.IsNullOrWhiteSpace(intro))
            {
                intro = "An error has occurred";
            }

            // An intro that already ends in a colon gets nothing added.
            if (!intro.EndsWith(":")) intro += ": ";
            return intro + message;
        }
    }
}
