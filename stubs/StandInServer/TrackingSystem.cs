// Stand-in for the QR tracking system (the real one can't be had here): keeps each tracking
// number's answer, its body and Content-Type, in memory. PUT stores, GET returns, unknown is 404.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;

namespace StandInServer
{
    public class TrackingSystem
    {
        private readonly ConcurrentDictionary<string, Tuple<string, byte[]>> answers = new ConcurrentDictionary<string, Tuple<string, byte[]>>();

        public void Handle(HttpListenerContext context, string trackingNumber)
        {
            Tuple<string, byte[]> answer;
            if (context.Request.HttpMethod == "PUT")
            {
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                answers[trackingNumber] = Tuple.Create(context.Request.ContentType, body.ToArray());
            }
            else if (context.Request.HttpMethod != "GET")
            {
                context.Response.StatusCode = 405;
            }
            else if (answers.TryGetValue(trackingNumber, out answer))
            {
                Server.Reply(context.Response, answer.Item1, answer.Item2);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }
    }
}
