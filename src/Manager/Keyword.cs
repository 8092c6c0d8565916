/*
 * Keeps a comma-separated keyword list in the application cache under "keywords" and raises the
 * keyword-change event whenever it is loaded or altered. Get serves the cached string and falls
 * back to Refresh when it is empty. Refresh downloads the list from the server and replaces the
 * cached copy. Incoming "filterkey-remove" and "filterkey-refresh" messages reach Action, which
 * routes them to remove or Refresh.
 */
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

        /// <summary>
        /// Any code other than the two registered ones, or null, is ignored.
        /// </summary>
        public void Action(string actioncode, MessageBean msgdata)
        {
            if (actioncode != null)
            {
                if (!(actioncode == "filterkey-remove"))
                {
                    if (!(actioncode == "filterkey-refresh"))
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
            string keywords = application.Cache.get("keywords");
            if (string.IsNullOrEmpty(keywords))
            {
                // Refresh raises the change event itself, so it is not raised again here.
                return this.Refresh();
            }
            application.OnKeywordChangeEvent(this, keywords);
            return keywords;
        }

        public string Refresh()
        {
            Hashtable param = new Hashtable();
            param.Add("ver", "");
            Web web = new Web();
            // The request is the service path with the JSON object {"ver":""} appended.
            string url = Util.GetFullUrl() + ServiceInterface.getKeywrods + JsonConvert.SerializeObject(param);
            string data = web.GetHttpResult(url, Encoding.UTF8, true, "");
            Hashtable info = (Hashtable)JsonConvert.DeserializeObject(data, typeof(Hashtable));
            if (info["returncode"].Equals(IMConst.RESULT_OK))
            {
                IMApplication application = IMApplication.Instance();
                string keywords = (info["data"] as JObject)["keys"].ToString();
                application.Cache.update("keywords", keywords);
                application.OnKeywordChangeEvent(this, keywords);
                return keywords;
            }
            // On a failed return code the cache and listeners are left untouched.
            return "";
        }

        private void remove(MessageBean msgdata)
        {
            IMApplication application = IMApplication.Instance();
            string words = ((JObject)(msgdata.GetBean()["content"] as Hashtable)["data"])["words"].ToString();
            string keywords = application.Cache.get("keywords");
            if (!string.IsNullOrEmpty(keywords) && !string.IsNullOrEmpty(words))
            {
                // Wrapping both strings in commas makes only whole entries match. For example,
                // keywords "a,b,c" and words "b" give ",a,b,c,". Replacing ",b," yields ",a,c,",
                // which trims to "a,c", while an entry like "bb" is left alone.
                keywords = "," + keywords + ",";
                string target = "," + words + ",";
                if (keywords.IndexOf(target) > -1)
                {
                    keywords = keywords.Replace(target, ",").Trim(new char[] { ',' });
                    application.Cache.update("keywords", keywords);
                }
                application.OnKeywordChangeEvent(this, keywords);
            }
        }

        public void RegisterAction()
        {
            string[] actions = new string[] { "filterkey-remove", "filterkey-refresh" };
            // Both codes are registered under "Keyword", the same codes Action switches on.
            BusinessAction.Register(actions, "Keyword");
        }
    }
}
