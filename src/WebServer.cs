using System;
using System.Net;
using System.Text;
using System.Threading;

namespace WildLifeLauncher
{
    // Answers the requests made to its prefixes with the page that the given method returns.
    public class WebServer
    {
        readonly HttpListener listener = new HttpListener();
        readonly Func<HttpListenerRequest, string> responderMethod;

        public WebServer(Func<HttpListenerRequest, string> method, params string[] prefixes)
        {
            responderMethod = method;
            foreach (string prefix in prefixes)
                listener.Prefixes.Add(prefix);

            //Throws here when the port is taken, so that the caller can try the next one
            listener.Start();
        }

        public void Run()
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(contextState => Respond(context));
                    }
                }
                catch (Exception)
                {
                    //The listener was stopped
                }
            });
        }

        void Respond(HttpListenerContext context)
        {
            try
            {
                byte[] buffer = Encoding.UTF8.GetBytes(responderMethod(context.Request));
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentLength64 = buffer.Length;
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                context.Response.OutputStream.Close();
            }
            catch (Exception)
            {
                //A failed answer must not end the program
                context.Response.Abort();
            }
        }

        public void Stop()
        {
            listener.Close();
        }
    }
}
