// Example: signs in to a running ImServer, prints the events it receives, sends one chat message and signs out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using agsXMPP;
using dravaza.sdk.win;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.Client;

namespace Example
{
    class Program
    {
        /// <summary>
        /// Exits with 1 when fewer than five arguments are given or sign-in does not succeed within
        /// the wait, and with 0 after one message has been sent and Out has been called.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("usage: Example.exe <server host:http port> <account> <password> <peer jid> <message>");
                return 1;
            }
            // Both LoginOnEvent and IMErrorEvent set this event, so the wait below ends on
            // whichever comes first; after an error, the IsConnected check is what turns it into
            // exit code 1.
            var signedIn = new ManualResetEvent(false);
            var app = IMApplication.Instance();
            app.Register("example", "example", Path.Combine(Path.GetTempPath(), "dravaza-example"));
            app.IMUserAuthEvent += (s, e) => Console.WriteLine("signed in to the server as " + IMSession.Instance().IMUser);
            // Error events carry a Hashtable whose "msg" entry holds the text; a missing key
            // prints an empty message rather than throwing.
            app.IMErrorEvent += (s, e) => { Console.WriteLine("error: " + ((Hashtable)Data(e))["msg"]); signedIn.Set(); };
            app.IMRosterEvent += (s, e) => { foreach (RosterBean r in (List<RosterBean>)Data(e)) Console.WriteLine("roster: " + r.Jid + " " + r.Name + " (" + r.Group + ")"); };
            app.IMStatusChangeEvent += (s, e) => { var st = (StatusBean)Data(e); Console.WriteLine("presence: " + st.Jid + "/" + st.Resource + " " + st.Status); };
            app.IMMessageEvent += (s, e) => { var m = (MessageBean)Data(e); Console.WriteLine("message from " + m.From + ": " + m.GetContent()); };
            IMConn.Instance().IsAutoConnectionIM = true;
            var login = new Login();
            login.LoginOnEvent += (s, e) => { Console.WriteLine("XMPP session started"); signedIn.Set(); };
            login.LoginOutEvent += (s, e) => Console.WriteLine("signed out");
            // Arguments follow the usage line: args[0] is the server host with its HTTP port,
            // args[1] the account and args[2] the password.
            login.On(args[0], args[1], args[2]);
            // Waits at most 15000 ms; a timeout or an error raised before the session connected
            // both end the program here.
            if (!signedIn.WaitOne(15000) || !IMSession.Instance().IsConnected()) return 1;

            Jid me = IMSession.Instance().XmppConn.MyJID;
            // The sender is our own bare JID and the recipient is the peer JID from args[3]; the
            // message is a chat whose content is args[4].
            var bean = new MessageBean("", me.Bare, args[3], "", "", IMConst.IM_MESSAGE_TYPE.chat, args[4]);
            Console.WriteLine("sent " + IMSession.Instance().SendMessage(me, new Jid(args[3]), bean, null) + ": " + args[4]);
            // Stays signed in for three seconds so events that arrive after the send, such as a
            // reply or presence change, are still printed before Out.
            Thread.Sleep(3000);
            login.Out();
            return 0;
        }

        /// <summary>
        /// Every handler above reads its payload through this cast, so an event raised with
        /// EventArgs that is not an IMEventArgs throws InvalidCastException inside that handler.
        /// </summary>
        static object Data(EventArgs e) { return ((IMEventArgs)e).EventData; }
    }
}
