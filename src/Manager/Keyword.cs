namespace dravaza.sdk.win.Manager
{
    using System;
    using System.Collections;
    using System.Text;
    using agsXMPP;
    using dravaza.sdk.win.Bean;
    using dravaza.sdk.win.Client;
    using dravaza.sdk.win.Message;
    using dravaza.sdk.win.net;
    using dravaza.sdk.win.util;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class Keyword : IObjectManager
    {
        private Hashtable staffCache = new Hashtable();
        private XmppClientConnection XmppCon = IMSession.Instance().XmppConn;

        public void Action(string actioncode, MessageBean msgdata)
        {
            string str = actioncode;
            if (str != null)
            {
                if (!(str == "filterkey-remove"))
                {
                    if (!(str == "filterkey-refresh"))
                    {
                        return;
                    }
                }
                else
                {
                    this.remove(msgdata);
                    return;
                }
                this.Refresh();
            }
        }

        public string Get()
        {
            IMApplication application = IMApplication.Instance();
            string str = application.Cache.get("keywords");
            if (string.IsNullOrEmpty(str))
            {
                return this.Refresh();
            }
            application.OnKeywordChangeEvent(this, str);
            return str;
        }

        public string Refresh()
        {
            Hashtable javaScriptObject = new Hashtable();
            javaScriptObject.Add("ver", "");
            Web web = new Web();
            string s = Util.GetFullUrl() + ServiceInterface.getKeywrods + JsonConvert.SerializeObject(javaScriptObject);
            string data = web.GetHttpResult(s, Encoding.UTF8, true, "");
            Hashtable info = (Hashtable)JsonConvert.DeserializeObject(data, typeof(Hashtable));
            if (info["returncode"].Equals(IMConst.RESULT_OK))
            {
                IMApplication application = IMApplication.Instance();
                string str3 = (info["data"] as JObject)["keys"].ToString();
                application.Cache.update("keywords", str3);
                application.OnKeywordChangeEvent(this, str3);
                return str3;
            }
            return "";
        }

        private void remove(MessageBean msgdata)
        {
            IMApplication application = IMApplication.Instance();
            string s = ((JObject)(msgdata.GetBean()["content"] as Hashtable)["data"])["words"].ToString();
            string str = application.Cache.get("keywords");
            if (!string.IsNullOrEmpty(str) && !string.IsNullOrEmpty(s))
            {
                str = "," + str + ",";
                string str2 = "," + s + ",";
                if (str.IndexOf(str2) > -1)
                {
                    str = str.Replace(str2, ",").Trim(new char[] { ',' });
                    application.Cache.update("keywords", str);
                }
                application.OnKeywordChangeEvent(this, str);
            }
        }

        public void RegisterAction()
        {
            string[] actions = new string[] { "filterkey-remove", "filterkey-refresh" };
            BusinessAction.Register(actions, "Keyword");
        }
    }
}
