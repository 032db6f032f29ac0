// Stand-in for the Windows event log provider (Microsoft.Extensions.Logging.EventLog), compiled into
// the worker service in place of that package when it is not built on Windows, where the provider
// throws PlatformNotSupportedException when the host is built. It adds no provider: the host's
// console logger already shows every entry.
namespace Microsoft.Extensions.Logging
{
    public static class EventLoggerFactoryExtensions
    {
        public static ILoggingBuilder AddEventLog(this ILoggingBuilder builder)
        {
            return builder;
        }
    }
}
