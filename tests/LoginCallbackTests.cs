/*
 * Runs the callback server on a free loopback port and checks three things: a request without a
 * code is aborted without stopping the server, a request with a code gets the page and passes on
 * the code, and Stop frees the prefix.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace WildLifeLauncher.Tests
{
    public class LoginCallbackTests
    {
        [Fact]
        public async Task CallbackAnswersWithThePageSurvivesAFailedAnswerAndFreesThePortOnStop()
        {
            // Port 0 lets the system pick a free port; the probe is stopped so that the server can
            // bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string prefix = "http://localhost:" + port + "/authorizepatreon/";
            string receivedCode = null;

            WebServer ws = new WebServer(request =>
            {
                receivedCode = request.QueryString["code"] ?? throw new InvalidOperationException("no code");
                return "<HTML><BODY><h1>Authorization successful!</h1></BODY></HTML>";
            }, prefix);
            ws.Run();

            using (HttpClient client = new HttpClient())
            {
                //A method that throws must not end the program; the next request is still answered
                await Record.ExceptionAsync(() => client.GetAsync(prefix));
                Assert.Equal("<HTML><BODY><h1>Authorization successful!</h1></BODY></HTML>", await client.GetStringAsync(prefix + "?code=abc"));
                Assert.Equal("abc", receivedCode);
                // The first server still holds the prefix, so starting a second one throws.
                Assert.ThrowsAny<Exception>(() => new WebServer(request => "", prefix));

                ws.Stop();
                await Assert.ThrowsAsync<HttpRequestException>(() => client.GetStringAsync(prefix + "?code=abc"));
            }

            // Starting again succeeds only once Stop has released the prefix.
            new WebServer(request => "", prefix).Stop();
        }
    }
}
