/*
 * Sends one request to args[0] through a factory-built client with the full logging handler, then
 * prints the Request and Response records left in the logical context. A second argument turns the
 * GET into a POST with that body.
 */
using System;
using System.Net.Http;
using Core.Logging.LoggerContext;
using Core.Logging.LoggerContext.Http;
using Microsoft.Extensions.DependencyInjection;

var services = new ServiceCollection();
services.AddHttpClient("example").AddFullLoggingHandler();
var client = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>().CreateClient("example");
// Creating the context dictionary before sending lets the handler's later writes land in this
// shared instance, so Get below can read them.
LoggerLogicalContext.Set("Operation", "example");

var request = new HttpRequestMessage(args.Length > 1 ? HttpMethod.Post : HttpMethod.Get, args[0]);
if (args.Length > 1)
    request.Content = new StringContent(args[1]);
request.Headers.Add("Authorization", "Bearer example-token");
await client.SendAsync(request);

Console.WriteLine(LoggerLogicalContext.Get("Request"));
Console.WriteLine(LoggerLogicalContext.Get("Response"));
