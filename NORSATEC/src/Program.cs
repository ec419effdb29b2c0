/*
 * Main registers the configuration once and wraps it in an HttpServer that is called in memory. It
 * then accepts HttpListener contexts one at a time on the main thread and hands each to handle on
 * the thread pool. handle copies the request into an HttpRequestMessage, sends it through the
 * server and copies the response back. It closes the listener's response whether or not that
 * worked.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace NORSATEC
{
    /// <summary>
    /// The host: an HttpListener on the URL given as the first argument, handing every request to
    /// Web API's HttpServer built on WebApiConfig.Register and writing its answer back.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            var server = new HttpMessageInvoker(new HttpServer(config));

            var listener = new HttpListener();
            // args[0] must be an HttpListener prefix, which ends in a slash. Without an argument,
            // Main throws IndexOutOfRangeException before listening.
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                // The task is not awaited, so requests run side by side and handle must catch its
                // own exceptions.
                Task.Run(() => handle(server, context));
            }
        }

        private static async Task handle(HttpMessageInvoker server, HttpListenerContext context)
        {
            try
            {
                using (var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url))
                {
                    request.Content = new StreamContent(context.Request.InputStream);
                    foreach (string name in context.Request.Headers)
                    {
                        var values = context.Request.Headers.GetValues(name);
                        // The request's header collection refuses content headers such as
                        // Content-Type, so they go on the content instead.
                        if (!request.Headers.TryAddWithoutValidation(name, values))
                            request.Content.Headers.TryAddWithoutValidation(name, values);
                    }

                    using (var response = await server.SendAsync(request, CancellationToken.None))
                    {
                        // The whole body is buffered, so its length is known before anything is
                        // written.
                        var body = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync();
                        context.Response.StatusCode = (int)response.StatusCode;
                        foreach (var header in response.Headers)
                            context.Response.Headers.Add(header.Key, string.Join(", ", header.Value));
                        // Content-Length is skipped here and set through ContentLength64 from the
                        // buffered body.
                        if (response.Content != null)
                            foreach (var header in response.Content.Headers)
                                if (header.Key != "Content-Length")
                                    context.Response.Headers.Add(header.Key, string.Join(", ", header.Value));
                        context.Response.ContentLength64 = body.Length;
                        await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                    }
                    request.DisposeRequestResources();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
            context.Response.Close();
        }
    }
}
