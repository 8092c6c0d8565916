// Part of the stand-in for the company's IM server: the HTTP API framework (listener, lenient form parsing, session cookie, dispatch).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ImServer.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ImServer
{
    // Marks a handler `object M(Req r)` in any part of Server. The route is a path ("/interface/logincheck"),
    // a path prefix ending in "/" ("/getfile/"), or "module.action" for /api/http/exec_dataaccess?module=&action=.
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    class HttpAttribute : Attribute
    {
        public readonly string Route;
        public HttpAttribute(string route) { Route = route; }
    }

    // One request: query and form body merged into Args; User is the session's user (cookie "sid") or null.
    class Req
    {
        public HttpListenerContext Ctx;
        public string Path, BaseUrl;   // BaseUrl = "http://<host:port>", for absolute URLs in replies
        public byte[] Bytes;                 // the raw body (multipart uploads)
        public User User;
        public readonly Dictionary<string, string> Args = new Dictionary<string, string>();
        public string this[string key] { get { return Args.TryGetValue(key, out var v) ? v : null; } }
        // the JSON of the `params` argument, or an empty object
        public JObject Params { get { var p = this["params"]; return string.IsNullOrEmpty(p) ? new JObject() : JObject.Parse(p); } }
    }

    public partial class Server
    {
        const string DataAccess = "/api/http/exec_dataaccess";
        HttpListener http;
        readonly Dictionary<string, Func<Req, object>> routes = new Dictionary<string, Func<Req, object>>();
        readonly Dictionary<string, User> webSessions = new Dictionary<string, User>();

        void StartHttp()
        {
            foreach (var m in typeof(Server).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic))
                foreach (var a in m.GetCustomAttributes<HttpAttribute>())
                    routes[a.Route] = (Func<Req, object>)Delegate.CreateDelegate(typeof(Func<Req, object>), this, m);
            http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + HttpPort + "/");
            http.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = http.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(c));
                }
            }) { IsBackground = true, Name = "ImServer http" }.Start();
        }

        void StopHttp() { try { http?.Close(); } catch { } }

        void Serve(HttpListenerContext c)
        {
            var q = c.Request;
            object result;
            int status = 200;
            try
            {
                var ms = new MemoryStream();
                q.InputStream.CopyTo(ms);
                string raw = q.RawUrl;
                int qi = raw.IndexOf('?');
                var r = new Req { Ctx = c, Bytes = ms.ToArray(), Path = Unescape(qi < 0 ? raw : raw.Substring(0, qi)), BaseUrl = "http://" + q.Url.Authority };
                if (qi >= 0) ParseForm(raw.Substring(qi + 1), r.Args);
                if (!(q.ContentType ?? "").StartsWith("multipart/")) ParseForm(Encoding.UTF8.GetString(r.Bytes), r.Args);
                var sid = q.Cookies["sid"];
                if (sid != null) lock (webSessions) webSessions.TryGetValue(sid.Value, out r.User);
                var handler = FindRoute(r.Path == DataAccess ? r["module"] + "." + r["action"] : r.Path);
                if (handler == null)
                {
                    Console.Error.WriteLine("ImServer: no HTTP handler for " + raw);
                    status = 404;
                    result = Err("unknown request " + r.Path);
                }
                else result = handler(r);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ImServer: " + q.RawUrl + ": " + e);
                status = 500;
                result = Err(e.Message);
            }
            try
            {
                var resp = c.Response;
                resp.StatusCode = status;
                byte[] bytes = result as byte[];
                if (bytes == null)
                {
                    // non-ASCII escaped: some SDK callers decode replies with Encoding.Default
                    bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii }));
                    resp.ContentType = "application/json; charset=utf-8";
                }
                resp.ContentLength64 = bytes.Length;
                resp.OutputStream.Write(bytes, 0, bytes.Length);
                resp.Close();
            }
            catch { }
        }

        Func<Req, object> FindRoute(string key)
        {
            if (routes.TryGetValue(key, out var h)) return h;
            for (int i = key.LastIndexOf('/', key.Length - 2 < 0 ? 0 : key.Length - 2); i > 0; i = key.LastIndexOf('/', i - 1))
                if (routes.TryGetValue(key.Substring(0, i + 1), out h)) return h;
            return null;
        }

        // Lenient: split on '&', cut at the first '=', %-decode only %-encoded text, keep '+', accept bare keys.
        static void ParseForm(string s, Dictionary<string, string> args)
        {
            foreach (var pair in s.Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                args[Unescape(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : Unescape(pair.Substring(eq + 1));
            }
        }

        static string Unescape(string s) { return Regex.IsMatch(s, "%[0-9A-Fa-f]{2}") ? Uri.UnescapeDataString(s) : s; }

        // Sign the caller in: a new session cookie "sid" naming u.
        void StartSession(Req r, User u)
        {
            string sid = Guid.NewGuid().ToString("N");
            lock (webSessions) webSessions[sid] = u;
            r.Ctx.Response.AppendHeader("Set-Cookie", "sid=" + sid + "; path=/");
        }

        static JObject Ok(JToken data = null)
        {
            return new JObject { ["returncode"] = "0000", ["msg"] = "", ["data"] = data ?? new JObject() };
        }

        static JObject Err(string msg) { return new JObject { ["returncode"] = "9999", ["msg"] = msg }; }
    }
}
