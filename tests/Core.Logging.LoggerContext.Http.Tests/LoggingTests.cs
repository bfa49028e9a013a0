/*
 * Tests the full logging handler, both added through the client factory and wrapped directly
 * around a stub, and checks how the logical context keeps values per flow. The expected records
 * show Authorization and Set-Cookie values masked and binary bodies written as base64.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Core.Logging.LoggerContext.Http.Tests
{
    public class LoggingTests
    {
        private class Server : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Echoing the request body puts the same body in both records. A request with no
                // content gets the JSON number 1 back instead.
                var response = new HttpResponseMessage { Content = request.Content ?? JsonContent.Create(1) };
                response.Headers.Add("Set-Cookie", "id=1");
                return Task.FromResult(response);
            }
        }

        [Fact]
        public async Task LogsRequestAndResponseThroughTheFactory()
        {
            var services = new ServiceCollection();
            services.AddHttpClient("x").AddFullLoggingHandler().ConfigurePrimaryHttpMessageHandler(() => new Server());
            var client = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>().CreateClient("x");
            var request = new HttpRequestMessage(HttpMethod.Post, "http://example.test/a") { Content = new StringContent("ping") };
            request.Headers.Add("Authorization", "Bearer secret");
            // Setting a value first creates the caller's dictionary, so the handler's Request and
            // Response writes are visible after the await.
            LoggerLogicalContext.Set("Operation", "test");

            await client.SendAsync(request);

            // Each record is a first line, one line per header with masked values, a blank line,
            // then the body and a newline.
            Assert.Equal("POST http://example.test/a\nAuthorization: ***\nContent-Type: text/plain; charset=utf-8\n\nping\n", LoggerLogicalContext.Get("Request"));
            Assert.Equal("200 OK HTTP/1.1\nSet-Cookie: ***\n\nping\n", LoggerLogicalContext.Get("Response"));
        }

        [Fact]
        public async Task WritesEmptyOrBase64Bodies()
        {
            var client = new HttpClient(new LogicalContextFullLoggingHandler(new Server()));
            LoggerLogicalContext.Set("Operation", "test");

            await client.GetAsync("http://example.test/");
            Assert.Equal("GET http://example.test/\n\n", LoggerLogicalContext.Get("Request"));
            Assert.EndsWith("\n\n1\n", LoggerLogicalContext.Get("Response"));

            await client.PostAsync("http://example.test/", new ByteArrayContent(new byte[] { 3 }));
            // The single byte 3 is logged as base64 Aw== in both records, because the stub echoes
            // it.
            Assert.EndsWith("\n\nAw==\n", LoggerLogicalContext.Get("Request"));
            Assert.EndsWith("\n\nAw==\n", LoggerLogicalContext.Get("Response"));
        }

        [Fact]
        public async Task KeepsValuesPerFlowAndHandsThemToTheCaller()
        {
            Func<string, Task<string>> flow = async value =>
            {
                LoggerLogicalContext.Set("Key", value);
                await Task.Delay(50);
                return LoggerLogicalContext.Get("Key");
            };

            // With no dictionary yet in this flow, each call creates its own, so concurrent flows
            // read back only their own value.
            Assert.Equal(new[] { "a", "b" }, await Task.WhenAll(flow("a"), flow("b")));

            LoggerLogicalContext.Set("Operation", "test");
            // Now the flow writes into the caller's existing dictionary, so the value stays
            // readable here after the await.
            await flow("inside");
            Assert.Equal("inside", LoggerLogicalContext.Get("Key"));
        }
    }
}
