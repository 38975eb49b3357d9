// Stand-in for SQL Server Reporting Services' URL access (it can't be had here), with the stand-in
// QR tracking system beside it: serves <prefix>ReportServer/ to one account by Basic
// authentication and renders the asked report as a one-page document that lists the report path
// and its parameter values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace StandInServer
{
    public sealed class Server
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly TrackingSystem tracking = new TrackingSystem();
        private readonly string basePath;
        private readonly string authorization;

        public Server(string prefix, string user, string password)
        {
            listener.Prefixes.Add(prefix);
            basePath = new Uri(prefix).AbsolutePath;
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (path.StartsWith(basePath + "ReportServer", StringComparison.OrdinalIgnoreCase))
                {
                    Render(context);
                }
                else if (path.StartsWith(basePath + "tracking/", StringComparison.OrdinalIgnoreCase))
                {
                    tracking.Handle(context, Uri.UnescapeDataString(path.Substring(basePath.Length + "tracking/".Length)));
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                Reply(context.Response, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
            }
            finally
            {
                context.Response.Close();
            }
        }

        private void Render(HttpListenerContext context)
        {
            // Only the one user and password given at start pass here, by exact match of the Basic
            // header, whereas Reporting Services authenticates Windows accounts.
            if (context.Request.Headers["Authorization"] != authorization)
            {
                context.Response.StatusCode = 401;
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"ReportServer\"");
                return;
            }

            // URL access: ?{report path}&rs:Format=..&rc:{device info}=..&{parameter}={value}
            string query = context.Request.RawUrl.Contains("?") ? context.Request.RawUrl.Split(new[] { '?' }, 2)[1] : "";
            var items = query.Split('&').Select(item => item.Split(new[] { '=' }, 2).Select(Uri.UnescapeDataString).ToArray()).ToList();
            var lines = new List<string> { items[0][0] };
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string[] item in items.Skip(1).Where(item => item.Length == 2))
            {
                if (item[0].StartsWith("rs:") || item[0].StartsWith("rc:"))
                {
                    settings[item[0]] = item[1];
                }
                else
                {
                    lines.Add(item[0] + "=" + item[1]);
                }
            }

            string format;
            settings.TryGetValue("rs:Format", out format);
            string contentType;
            if (format == null || !ReportRenderer.ContentTypes.TryGetValue(format, out contentType))
            {
                context.Response.StatusCode = 400;
                return;
            }
            Reply(context.Response, contentType, ReportRenderer.Render(format, lines,
                Points(settings, "rc:PageWidth", 8.27), Points(settings, "rc:PageHeight", 11.69)));
        }

        private static double Points(Dictionary<string, string> settings, string name, double defaultInches)
        {
            string value;
            // Only inch values are read here: "in" is stripped and the rest parsed, so "8.5in"
            // gives 612 points. A value such as "21cm" fails to parse and the request gets a 500,
            // whereas Reporting Services also takes other units.
            double inches = settings.TryGetValue(name, out value)
                ? double.Parse(value.Replace("in", ""), CultureInfo.InvariantCulture)
                : defaultInches;
            return inches * 72;
        }

        internal static void Reply(HttpListenerResponse response, string contentType, byte[] body)
        {
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
