/*
 * Logging levels numbered from None upward in order of increasing detail.
 */
namespace GalsaNia.Shared
{
    public enum LoggingLevel
    {
        None = 0,
        Errors = 1,
        ErrorsAndWarnings = 2,
        DetailedErrors = 3,
        VerboseTracing = 4
    }
}
