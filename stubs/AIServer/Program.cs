// Stand-in for the AI provider's server, which these machines can't reach and whose language model
// no package serves. It answers generateContent as the service does, and refuses a missing or wrong
// key or a request without text; its reply is one line of preamble, then the prompt's text inside a
// fenced code block.
// Usage: AIServer.exe http://127.0.0.1:PORT/ API_KEY
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIServer
{
    public static class Program
    {
        static readonly Regex GenerateContent = new Regex("^/v1beta/models/[^/:]+:generateContent$");

        static void Main(string[] args)
        {
            Start(args[0], args[1]);
            Console.WriteLine("Listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens on the prefix (such as http://127.0.0.1:8765/) until the listener is stopped.</summary>
        public static HttpListener Start(string prefix, string apiKey)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try { Answer(listener.GetContext(), apiKey); }
                    catch (HttpListenerException) { }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Answer(HttpListenerContext context, string apiKey)
        {
            var request = context.Request;
            string text = null;
            try
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    text = (string)JObject.Parse(reader.ReadToEnd()).SelectToken("contents[0].parts[0].text");
            }
            catch (JsonException) { }

            if (request.HttpMethod != "POST" || !GenerateContent.IsMatch(request.Url.AbsolutePath))
                Reply(context, 404, Error(404, "Not found.", "NOT_FOUND"));
            else if (request.QueryString["key"] != apiKey)
                Reply(context, 400, Error(400, "API key not valid. Please pass a valid API key.", "INVALID_ARGUMENT"));
            else if (string.IsNullOrEmpty(text))
                Reply(context, 400, Error(400, "The request has no text to answer.", "INVALID_ARGUMENT"));
            else
                Reply(context, 200, new JObject
                {
                    ["candidates"] = new JArray(new JObject
                    {
                        ["content"] = new JObject { ["role"] = "model", ["parts"] = new JArray(new JObject { ["text"] = "Here is the code:\n```\n" + text + "\n```" }) },
                    }),
                });
        }

        static JObject Error(int code, string message, string status) =>
            new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message, ["status"] = status } };

        static void Reply(HttpListenerContext context, int status, JObject body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
