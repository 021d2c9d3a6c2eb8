/*
 * Converts integers, digit strings and level names into LoggingLevel values. All three methods
 * share one rule: anything empty, out of range or unrecognized becomes Errors rather than
 * throwing.
 */
using System;

namespace GalsaNia.Shared
{
    public static class LoggingLevelHelper
    {
        public static LoggingLevel FromInt(int level)
        {
            // Only 0 to 4 map to their own level; -1 and 7 both give Errors.
            switch (level)
            {
                case 0:
                    return LoggingLevel.None;
                case 1:
                    return LoggingLevel.Errors;
                case 2:
                    return LoggingLevel.ErrorsAndWarnings;
                case 3:
                    return LoggingLevel.DetailedErrors;
                case 4:
                    return LoggingLevel.VerboseTracing;
                default:
                    return LoggingLevel.Errors;
            }
        }

        /// <summary>
        /// Gets level from string, but the string is the string value (ie., "VerboseTracing")
        /// </summary>
        public static LoggingLevel FromLoggingLevelString(string level)
        {
            // Null or empty input gives Errors, not None.
            if (String.IsNullOrEmpty(level))
            {
                return LoggingLevel.Errors;
            }

            // Names match ignoring case, so "verbosetracing" gives VerboseTracing, while a digit
            // string such as "4" matches no name and ends as Errors.
            if (String.Compare(level, LoggingLevel.None.ToString(), true) == 0)
            {
                return LoggingLevel.None;
            }

            if (String.Compare(level, LoggingLevel.Errors.ToString(), true) == 0)
            {
                return LoggingLevel.Errors;
            }
            if (String.Compare(level, LoggingLevel.ErrorsAndWarnings.ToString(), true) == 0)
            {
                return LoggingLevel.ErrorsAndWarnings;
            }
            if (String.Compare(level, LoggingLevel.DetailedErrors.ToString(), true) == 0)
            {
                return LoggingLevel.DetailedErrors;
            }
            if (String.Compare(level, LoggingLevel.VerboseTracing.ToString(), true) == 0)
            {
                return LoggingLevel.VerboseTracing;
            }
            
            // Any other text, including a name with extra spaces, falls through to Errors.
            return LoggingLevel.Errors;
        }

        /// <summary>
        /// Gets the level from an int-string (ie., "4")
        /// </summary>
        public static LoggingLevel FromIntString(string level)
        {
            if (String.IsNullOrEmpty(level))
            {
                return LoggingLevel.Errors;
            }
            int levelInt;
            // TryParse accepts surrounding spaces and a sign, so " 4 " gives VerboseTracing, while
            // "4.0" or "VerboseTracing" fail to parse and give Errors.
            if (Int32.TryParse(level, out levelInt))
            {
                // Same table as FromInt: parsed values outside 0 to 4 give Errors.
                switch (levelInt)
                {
                    case 0:
                        return LoggingLevel.None;
                    case 1:
                        return LoggingLevel.Errors;
                    case 2:
                        return LoggingLevel.ErrorsAndWarnings;
                    case 3:
                        return LoggingLevel.DetailedErrors;
                    case 4:
                        return LoggingLevel.VerboseTracing;
                    default:
                        return LoggingLevel.Errors;
                }
            }
            return LoggingLevel.Errors;
        }
    }
}
