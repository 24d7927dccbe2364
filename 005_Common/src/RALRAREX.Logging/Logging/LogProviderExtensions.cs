/*
 * Plugs this logger into Microsoft.Extensions.Logging. AddLogProvider registers a provider that
 * hands out one MJLogger per category. Each MJLogger forwards formatted messages to its own
 * LogProvider and maps framework levels to record types.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;

namespace RALRAREX.Logging.Logging
{

    public static class LogProviderExtensions
    {
        public static ILoggingBuilder AddLogProvider(this ILoggingBuilder builder)
        {
            // Registered as a singleton, so one provider serves every category.
            builder.Services.AddSingleton<ILoggerProvider, MJLoggerProvider>();
            return builder;
        }
    }

    class MJLoggerProvider : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName)
        {
            return new MJLogger(categoryName);
        }

        public void Dispose()
        {
        }
    }

    class MJLogger : ILogger
    {
        private readonly string _categoryName;
        private readonly LogProvider _logProvider;

        public MJLogger(string categoryName)
        {
            _categoryName = categoryName;
            // The category string becomes the provider's owner, so records get the category as
            // SenderName and System.String as SenderTypeName.
            _logProvider = new LogProvider(categoryName);
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            // Scopes are not tracked; null is returned for every scope.
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // Every level counts as enabled; this class does no filtering.
            return true;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            // Without a formatter there is no text to log, so the entry is dropped.
            if (formatter == null)
            {
                return;
            }

            string message = formatter(state, exception);

            // Critical folds into Error, Information into Info and Debug into Trace; None and any
            // unknown level become Output.
            switch (logLevel)
            {
                case LogLevel.Error:
                case LogLevel.Critical:
                    _logProvider.LogError(message);
                    if (exception != null)
                    {
                        // The exception becomes a second Error record with its full dump. At other
                        // levels only the formatted message is logged.
                        _logProvider.LogException(exception);
                    }

                    break;
                case LogLevel.Warning:
                    _logProvider.LogWarning(message);
                    break;
                case LogLevel.Information:
                    _logProvider.LogInfo(message);
                    break;
                case LogLevel.Debug:
                case LogLevel.Trace:
                    _logProvider.LogTrace(message);
                    break;
                case LogLevel.None:
                default:
                    _logProvider.LogOutput(message);
                    break;
            }
        }
    }
}
