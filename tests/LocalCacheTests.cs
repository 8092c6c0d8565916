/*
 * Exercises the SDK's local storage without a server. It covers config values and media entries,
 * staff rows, the save-record switch, the log writer, the roster id cache, the login info file,
 * and how an incoming chat or business push is stored and raised. The constructor prepares the
 * shared singletons the way a signed-in session would: it registers with a temporary base
 * directory, sets the user, opens that user's database and attaches message and config modes.
 * xUnit builds a new instance for each test, so this setup runs before every test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using agsXMPP;
using agsXMPP.Xml.Dom;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.Client;
using dravaza.sdk.win.dbcache;
using dravaza.sdk.win.DBCache;
using dravaza.sdk.win.Log;
using Xunit;

namespace dravaza.sdk.win.Tests
{
    // Tests that use the SDK's singletons (IMApplication, IMSession, DbManager) share this collection so they never run at the same time.
    [Collection("SDK")]
    public class LocalCacheTests
    {
        const string Me = "me@d";
        /// <summary>
        /// Static, so every test in a run shares one base folder; the GUID keeps separate runs
        /// apart.
        /// </summary>
        static readonly string BaseDir = Path.Combine(Path.GetTempPath(), "dravaza-tests-" + Guid.NewGuid().ToString("N"));
        readonly IMApplication app = IMApplication.Instance();

        // what IMConn.login_pushserver does after a successful HTTP login
        public LocalCacheTests()
        {
            Directory.CreateDirectory(BaseDir);
            // The third argument is the base directory, under which the log files and
            // loginInfo.txt appear in the tests below.
            app.Register("appid", "appkey", BaseDir);
            IMSession s = IMSession.Instance();
            s.IMUser = Me;
            s.UserInfo = new Hashtable { { "nick_name", "Me" } };
            // Opens the database for this user; later calls use getInstance() with no argument and
            // get that instance.
            DbManager.getInstance(Me);
            app.MDM = new MessageMode();
            app.Cache = new ConfigMode();
        }

        static bool Wait(Func<bool> done)
        {
            // Checks at most 100 times, 50 ms apart, which is about five seconds. The final call
            // re-checks, so a condition that turns true during the last sleep still counts.
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(50);
            return done();
        }

        [Fact]
        public void ConfigKeepsValuesInTheDatabase()
        {
            // Two updates of one key must leave one row holding the last value. The SQL literal
            // doubles the apostrophe, so 'it''s 2' matches the stored it's 2.
            app.Cache.update("k", "it's");
            app.Cache.update("k", "it's 2");
            Assert.Equal("it's 2", app.Cache.get("k"));
            Assert.Equal(1, DbManager.getInstance().Get_Num_By_SQL("select count(*) from locationconfig where ckey='k' and cvalue='it''s 2'"));
            app.Cache.remove("k");
            // A removed key reads back as an empty string, not null.
            Assert.Equal("", app.Cache.get("k"));

            // A photo MediaCache entry lands in the config table under the key face.<jid>.jpg.
            new MediaCache(MediaCache.IMAGE_PHOTO).set("a@d", "http://x/p.jpg");
            Assert.Equal("http://x/p.jpg", app.Cache.get("face.a@d.jpg"));
        }

        [Fact]
        public void StaffRowIsInsertedThenUpdated()
        {
            StaffMode sm = new StaffMode();
            StaffBean b = new StaffBean { Jid = "s1@d", Name = "Ann", DeptId = "d1" };
            // The first update inserts the row and the second updates the same Jid, so query finds
            // one row with the new nickname and a duty column. queryDeptChild finds one row for
            // the bean's department.
            sm.update(b);
            b.Name = "Anna";
            sm.update(b);
            DataTable t = sm.query(b);
            Assert.Equal(1, t.Rows.Count);
            Assert.Equal("Anna", t.Rows[0]["nickname"]);
            Assert.True(t.Columns.Contains("duty"));
            Assert.Equal(1, sm.queryDeptChild(b).Rows.Count);
        }

        [Fact]
        public void SaveRecordOffStopsHistory()
        {
            app.Cache.update("config_saverecord", "0");
            // Messages are written off the calling thread, so the sleep gives that write time to
            // happen before the count is taken.
            app.MDM.writeMsg(new MessageBean("m-not-saved", "p2@d", Me, "", "", IMConst.IM_MESSAGE_TYPE.chat, "x"));
            Thread.Sleep(300);
            // The switch goes back to "1" before the assertion so that storing is back on whatever
            // the result.
            app.Cache.update("config_saverecord", "1");
            Assert.Equal(0, DbManager.getInstance().Get_Num_By_SQL("select count(*) from msg where msgid='m-not-saved'"));
        }

        [Fact]
        public void LogWriteAppendsTheXmlEntryUnderBaseDir()
        {
            // The entry goes to BaseDir\Logs\<category>\<year and month>\<year, month and
            // day>.log. The test builds that path from the current date.
            new LogWrite("Debug", "info", "hello log");
            DateTime now = DateTime.Now;
            string file = BaseDir + "\\Logs\\Debug\\" + now.ToString("yyyyMM") + "\\" + now.ToString("yyyyMMdd") + ".log";
            Assert.True(Wait(() => File.Exists(file) && File.ReadAllText(file).Contains("hello log")));
            Assert.Contains("<LogInfo>", File.ReadAllText(file));
            var appErr = new AppErrException("quota reached");
            // OperateExp rethrows an AppErrException as the same instance rather than wrapping it.
            Assert.Same(appErr, Assert.Throws<AppErrException>(() => new LogOperate().OperateExp(appErr, "", "show")));

            // two entries written at once through one LogOperate both reach the file
            var op = new LogOperate("Debug");
            op.Write(new LogInfo("first of two", ""));
            op.Write(new LogInfo("second of two", ""));
            Assert.True(Wait(() => File.ReadAllText(file).Contains("first of two") && File.ReadAllText(file).Contains("second of two")));

            // Init reads its settings from the child elements of the configuration node
            string main = "logs-" + Guid.NewGuid().ToString("N");
            var config = new System.Xml.XmlDocument();
            // MainPath is relative, so the configured log lands under the working directory, not
            // BaseDir. The cleanup deletes only the day file and the month folder.
            config.LoadXml("<Log><MainPath>" + main + "</MainPath><SleepTime>50</SleepTime><TryCnt>5</TryCnt><TempTryCnt>5</TempTryCnt></Log>");
            var configured = new LogOperate();
            configured.Init(config.DocumentElement);
            configured.Write(new LogInfo("configured", ""));
            string dir = ".\\" + main + "\\" + now.ToString("yyyyMM") + "\\", configuredFile = dir + now.ToString("yyyyMMdd") + ".log";
            Assert.True(Wait(() => File.Exists(configuredFile) && File.ReadAllText(configuredFile).Contains("configured")));
            File.Delete(configuredFile);
            Directory.Delete(dir);
        }

        [Fact]
        public void RosterCacheRemovesOnlyTheWholeId()
        {
            var roster = new Manager.Roster();
            // Both ids are kept in one string. Removing "ann@d" must not cut the matching tail out
            // of "joann@d".
            roster.AppendRosterToCache("joann@d", "{}");
            roster.AppendRosterToCache("ann@d", "{}");
            roster.RemoveRosterToCache("ann@d");
            Assert.Equal("joann@d", roster.GetRosterIds());
        }

        [Fact]
        public void LoginInfoIsWrittenThenRead()
        {
            LoginInfo li = new LoginInfo();
            // WriteInfo writes each entry followed by a newline, and ReadInfo returns the whole
            // text. Once loginInfo.txt under BaseDir is deleted, ReadInfo returns "".
            li.WriteInfo(new List<string> { "u1", "remember" });
            Assert.Equal("u1" + Environment.NewLine + "remember" + Environment.NewLine, li.ReadInfo());
            File.Delete(BaseDir + "\\loginInfo.txt");
            Assert.Equal("", new LoginInfo().ReadInfo());
        }

        [Fact]
        public void ChatMessageIsStoredAndRaised()
        {
            agsXMPP.protocol.client.Message m = new agsXMPP.protocol.client.Message();
            m.Type = agsXMPP.protocol.client.MessageType.chat;
            m.From = new Jid("p4@d/Win");
            m.To = new Jid(Me);
            m.GenerateId();
            m.Body = "hi there";
            // The Sendtime extension's value is copied unchanged into the bean's "sendtime".
            m.SendTime = new agsXMPP.protocol.extensions.sendtime.Sendtime("2026-01-02 03:04:05");
            MessageBean got = null;
            // The result is read right after exec returns, so exec raises IMMessageEvent before it
            // returns. The finally removes the handler so later tests do not run it.
            EventHandler h = (sender, e) => got = (MessageBean)((IMEventArgs)e).EventData;
            app.IMMessageEvent += h;
            try { new dravaza.sdk.win.Message.Chat(m).exec(); }
            finally { app.IMMessageEvent -= h; }
            Assert.Equal("hi there", got.GetContent());
            Assert.Equal("2026-01-02 03:04:05", got.GetBean()["sendtime"]);
        }

        [Fact]
        public void PushReachesAManagerOfTheMainAssembly()
        {
            // Loading this test assembly makes PluginManager register its action code.
            app.LoadMainAssembly(typeof(PluginManager).Assembly);
            agsXMPP.protocol.client.Message m = new agsXMPP.protocol.client.Message();
            m.From = new Jid("admin@d");
            m.To = new Jid(Me);
            m.Id = Guid.NewGuid().ToString("N");
            // The business element's JSON gives the code used to pick the registered manager. Its
            // data arrives as a Hashtable under the bean's "content".
            Element e = new Element("business", "http://im.private-en.com/namespace/business");
            e.Value = "{\"code\":\"plugin-code\",\"data\":{\"a\":\"b\"},\"id\":\"b3\"}";
            m.AddChild(e);
            new dravaza.sdk.win.Message.PushMessage(m).exec();
            Hashtable content = (Hashtable)PluginManager.Got.GetBean()["content"];
            Assert.Equal("b", ((Hashtable)content["data"])["a"]);
        }
    }

    public class PluginManager : dravaza.sdk.win.Manager.IObjectManager
    {
        /// <summary>
        /// Static so the test can read what Action received once exec has returned.
        /// </summary>
        public static MessageBean Got;
        public void Action(string actioncode, MessageBean msgdata) { Got = msgdata; }
        /// <summary>
        /// Register binds the code "plugin-code" to the class name string "PluginManager".
        /// </summary>
        public void RegisterAction() { dravaza.sdk.win.Message.BusinessAction.Register(new[] { "plugin-code" }, "PluginManager"); }
    }
}
