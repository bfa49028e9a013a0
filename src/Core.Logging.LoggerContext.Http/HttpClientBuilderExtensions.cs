/*
 * Registers the full-logging handler as a transient service and adds it to this HTTP client's
 * handler pipeline, returning the builder for chaining.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Core.Logging.LoggerContext.Http
{
    public static class HttpClientBuilderExtensions
    {
        public static IHttpClientBuilder AddFullLoggingHandler(this IHttpClientBuilder builder)
        {
            builder.Services.AddTransient<LogicalContextFullLoggingHandler>();
            return builder.AddHttpMessageHandler<LogicalContextFullLoggingHandler>();
        }
    }
}
