/*
 * Runs Helper.HttpPost against a local HttpListener to check the body, content type and Cookie2
 * header it sends, and the log line it writes on success and on failure.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace CVEdgeNotification.Tests
{
    public class HttpPostTests : StandInCommcell
    {
        [Fact]
        public void PostsBodyContentTypeAndCookie2AndLogsTheOutcome()
        {
            // Binding to port 0 lets the system pick a free port; the listener is then stopped so
            // HttpListener can take that port over.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();

            // One successful round and one failing round, so both log lines get written.
            foreach (int status in new[] { 200, 500 })
            {
                // Waits for the request before the post starts, so the request cannot arrive
                // before anything is listening for it.
                Task<HttpListenerContext> received = listener.GetContextAsync();
                Task post = Task.Run(() => Helper.HttpPost(prefix + "notify", "<Ping>1</Ping>", "QSDK token", "text/xml"));
                HttpListenerContext context = received.Result;
                Assert.Equal("<Ping>1</Ping>", new StreamReader(context.Request.InputStream).ReadToEnd());
                Assert.Equal("text/xml", context.Request.ContentType);
                Assert.Equal("QSDK token", context.Request.Headers["Cookie2"]);
                context.Response.StatusCode = status;
                context.Response.Close();
                // Lets the post read the response and log it before the next round begins.
                post.Wait();
            }

            Assert.Contains("Successfully posted data [<Ping>1</Ping>] to url [" + prefix + "notify]", Log);
            // The failure line gives the status code by its enum name, not by its number.
            Assert.Contains("Failed to post data [<Ping>1</Ping>] to url [" + prefix + "notify]. Status code[InternalServerError]", Log);
        }
    }
}
