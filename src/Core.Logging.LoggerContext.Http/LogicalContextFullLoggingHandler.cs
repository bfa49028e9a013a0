/*
 * Records a readable dump of each outgoing HTTP request and its response in the logger's logical
 * context under the keys "Request" and "Response". SendAsync formats the request before passing it
 * down the handler chain, then formats the response once it returns. Both formatters write a start
 * line, one line per header value with credential and cookie headers masked by HeaderValue, a
 * blank line, then the body as text or Base64.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Logging.LoggerContext.Http
{
    public class LogicalContextFullLoggingHandler : DelegatingHandler
    {
        /// <summary>
        /// These header values are replaced with "***". Matching ignores case, so "cookie" or
        /// "AUTHORIZATION" is masked too.
        /// </summary>
        private static readonly HashSet<string> SensitiveHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Authorization", "Proxy-Authorization", "Cookie", "Set-Cookie"
        };

        public LogicalContextFullLoggingHandler(HttpMessageHandler innerHandler) : base(innerHandler)
        {
        }

        public LogicalContextFullLoggingHandler()
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The request is formatted and stored before it is sent, so it is already in the
            // context if the inner handler throws.
            LoggerLogicalContext.Set("Request", await StringifyRequest(request));

            var response = await base.SendAsync(request, cancellationToken);

            // This line runs only when the inner handlers return a response. If they throw, only
            // "Request" is set.
            LoggerLogicalContext.Set("Response", await StringifyResponse(response));

            return response;
        }

        private static string HeaderValue(string key, string value)
        {
            // For example, ("Set-Cookie", "id=1") gives "***", while ("Accept", "text/html") gives
            // "text/html".
            return SensitiveHeaders.Contains(key) ? "***" : value;
        }

        private static async Task<string> StringifyRequest(HttpRequestMessage request)
        {
            var sb = new StringBuilder();
            sb.Append(request.Method).Append(' ').AppendLine(request.RequestUri.ToString());
            foreach (var header in request.Headers)
            foreach (var value in header.Value)
                sb.Append(header.Key).Append(": ").AppendLine(HeaderValue(header.Key, value));

            // Content headers such as Content-Type are kept on the content object, not in
            // request.Headers, so they are listed separately when there is a body.
            if (request.Content != null)
                foreach (var header in request.Content.Headers)
                foreach (var value in header.Value)
                    sb.Append(header.Key).Append(": ").AppendLine(HeaderValue(header.Key, value));

            sb.AppendLine();
            // Only a StringContent body is written as text. Any other body, including JSON sent as
            // another content type, is written as Base64-encoded bytes.
            if (request.Content is StringContent)
                sb.AppendLine(await request.Content.ReadAsStringAsync());
            else if (request.Content != null)
                sb.AppendLine(Convert.ToBase64String(await request.Content.ReadAsByteArrayAsync()));

            return sb.ToString();
        }

        private static async Task<string> StringifyResponse(HttpResponseMessage response)
        {
            var sb = new StringBuilder();
            // The start line holds the numeric status, the reason phrase and the version, for
            // example "404 Not Found HTTP/1.1".
            sb.Append((int)response.StatusCode).Append(' ').Append(response.ReasonPhrase).Append(" HTTP/").AppendLine(response.Version.ToString());
            foreach (var header in response.Headers)
            foreach (var value in header.Value)
                sb.Append(header.Key).Append(": ").AppendLine(HeaderValue(header.Key, value));

            sb.AppendLine();
            // A missing Content-Type becomes an empty string, so the checks below choose Base64
            // unless the content is StringContent.
            var mediaType = response.Content.Headers.ContentType?.MediaType ?? "";
            // For example, "text/plain" or "application/problem+json" is written as text, while
            // "image/png" is Base64-encoded. Unlike the request, the response's content headers
            // are not listed.
            if (response.Content is StringContent || mediaType.StartsWith("text/") || mediaType.EndsWith("json"))
                sb.AppendLine(await response.Content.ReadAsStringAsync());
            else
                sb.AppendLine(Convert.ToBase64String(await response.Content.ReadAsByteArrayAsync()));

            return sb.ToString();
        }
    }
}
