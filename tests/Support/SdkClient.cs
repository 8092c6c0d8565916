using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;

namespace dravaza.sdk.win.Tests
{
    /// <summary>One SDK client in an AppDomain of its own (IMApplication, IMSession and IMConn are singletons per AppDomain).
    /// Every event of IMApplication and Login is recorded as "EventName {json of Type and EventData}".</summary>
    public class SdkClient : MarshalByRefObject
    {
        /// <summary>
        /// Each AppDomain has its own static field, so in a Run function this is that domain's
        /// client.
        /// </summary>
        public static SdkClient Current;
        readonly List<string> events = new List<string>();
        readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();
        public Login Login;

        public static SdkClient Create(string name, out AppDomain domain)
        {
            // The new domain loads from the test assembly's folder so it can find the SDK and test
            // assemblies.
            var setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(new Uri(typeof(SdkClient).Assembly.CodeBase).LocalPath) };
            domain = AppDomain.CreateDomain(name, null, setup);
            // This returns a proxy, and every call on it runs inside the new domain.
            return (SdkClient)domain.CreateInstanceAndUnwrap(typeof(SdkClient).Assembly.FullName, typeof(SdkClient).FullName);
        }

        public SdkClient() { Current = this; }

        /// <summary>
        /// A null lease keeps the remoting proxy alive for the whole test, however long it takes.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }

        /// <summary>Registers the app and signs in with the XMPP session; waits for LoginOnEvent or an error.</summary>
        public string SignIn(string server, string account, string password)
        {
            Register();
            Login = new Login();
            Watch(Login);
            Login.On(server, account, password);
            // A zero timeout only scans what is recorded so far. An error from On wins; otherwise
            // this waits up to 15 s for LoginOnEvent.
            return WaitFor("IMErrorEvent", null, 0) ?? WaitFor("LoginOnEvent", null, 15000);
        }

        /// <summary>Registers the app (recorded) with a base dir of its own and the XMPP session on.</summary>
        public void Register()
        {
            var app = IMApplication.Instance();
            // Each client gets a base folder of its own so that local files and databases of
            // clients never collide.
            app.Register("testapp", "testkey", Path.Combine(Path.GetTempPath(), "sdk-" + Guid.NewGuid().ToString("N")));
            Watch(app);
            Client.IMConn.Instance().IsAutoConnectionIM = true;
        }

        public void SignOut() { Login.Out(); }

        /// <summary>Records every EventHandler event of the object.</summary>
        public void Watch(object target)
        {
            foreach (EventInfo e in target.GetType().GetEvents())
            {
                // Only events of plain EventHandler type are recorded, and others are skipped.
                if (e.EventHandlerType != typeof(EventHandler)) continue;
                string name = e.Name;
                EventHandler h = (s, a) => Record(name, a);
                e.AddEventHandler(target, h);
                // This is keyed by event name only, so Ignore removes the handler stored last
                // under that name.
                handlers[name] = h;
            }
        }

        /// <summary>Stops recording an IMApplication event, so that nobody is subscribed to it.</summary>
        public void Ignore(string eventName)
        {
            typeof(IMApplication).GetEvent(eventName).RemoveEventHandler(IMApplication.Instance(), handlers[eventName]);
        }

        void Record(string name, EventArgs args)
        {
            var e = args as IMEventArgs;
            string json;
            // Reference loops in EventData are skipped. If serialization still fails, the
            // exception's type name is recorded so the event still counts.
            try { json = JsonConvert.SerializeObject(e != null ? (object)new { e.Type, e.EventData } : args, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }); }
            catch (Exception ex) { json = ex.GetType().Name; }
            // PulseAll wakes every WaitFor, and each one rescans the list.
            lock (events) { events.Add(name + " " + json); Monitor.PulseAll(events); }
        }

        /// <summary>How many events of that name were recorded.</summary>
        public int Count(string eventName) { lock (events) return events.FindAll(s => s.StartsWith(eventName + " ")).Count; }

        /// <summary>Forgets the events recorded so far.</summary>
        public void Clear() { lock (events) events.Clear(); }

        /// <summary>The first recorded event of that name whose text contains the given part; null when none comes in time.</summary>
        public string WaitFor(string eventName, string contains = null, int timeoutMs = 10000)
        {
            // Each wake rescans from the start, so the earliest matching event is returned.
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            lock (events)
            {
                while (true)
                {
                    foreach (string s in events)
                        if (s.StartsWith(eventName + " ") && (contains == null || s.Contains(contains))) return s;
                    int left = (int)(end - DateTime.Now).TotalMilliseconds;
                    // Monitor.Wait returns false on timeout, and then null is returned.
                    if (left <= 0 || !Monitor.Wait(events, left)) return null;
                }
            }
        }

        /// <summary>Runs SDK code in this client's AppDomain; the function must capture nothing and return something serializable.</summary>
        public object Run(Func<object[], object> f, params object[] args) { return f(args); }

        /// <summary>The first column of the first row once the local database query has one (received messages are written by a thread of their own).</summary>
        public string Val(string sql)
        {
            string v = null;
            // This tries up to 100 × 50 ms = 5 s and returns null if no row appears by then.
            for (int i = 0; i < 100 && (v = dbcache.DbManager.getInstance().Get_Val_By_SQL(sql)) == null; i++) Thread.Sleep(50);
            return v;
        }

        public int Num(string sql) { return dbcache.DbManager.getInstance().Get_Num_By_SQL(sql); }

        /// <summary>Starts an SDK call that answers through a ResultCallback and returns the JSON of its result (null after 10 s).</summary>
        public static string Call(Action<Manager.ResultCallback> call)
        {
            var done = new ManualResetEvent(false);
            System.Collections.Hashtable result = null;
            call(r => { result = r; done.Set(); });
            // After 10 s without a callback, result is still null and "null" is returned.
            done.WaitOne(10000);
            return JsonConvert.SerializeObject(result);
        }
    }
}
