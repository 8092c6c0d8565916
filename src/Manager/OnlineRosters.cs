/*
 * Keeps one process-wide table of online presences, keyed by "jid/resource" and updated as
 * presence arrives and leaves. Lookups by bare jid scan the whole table and collect every entry
 * whose key belongs to that jid. IsOnline and GetResource are both built on that scan,
 * GetStatuBean.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using dravaza.sdk.win.Bean;
using agsXMPP.protocol.iq.roster;
using Newtonsoft.Json;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.state;

namespace dravaza.sdk.win.Manager
{
    public static class OnlineRosters
    {
        /// <summary>
        /// Shared by all callers. Keys are "jid/resource" strings, and values are read back as
        /// StatusBean.
        /// </summary>
        private static Hashtable OnlineList = new Hashtable();

        /// <summary>
        /// 上线增加
        /// </summary>
        /// <param name="key">jid/resource资源匹配</param>
        public static void Add(string key,object data)
        {
            // Replaces an existing entry, so a repeated presence for the same resource updates it
            // instead of throwing on a duplicate key.
            if (OnlineList.ContainsKey(key))
            {
                OnlineList[key] = data;
            }
            else
            {
                OnlineList.Add(key, data);
            }
        }
        /// <summary>
        /// 下线移除
        /// </summary>
        /// <param name="key">jid/resource资源匹配</param>
        public static void Remove(string key)
        {
            OnlineList.Remove(key);
        }
        /// <summary>
        /// 获取当前在线人员列表
        /// </summary>
        /// <returns></returns>
        public static Hashtable GetOnlineRosters()
        {
            // Returns a shallow copy, so callers can iterate it or change it without touching the
            // live table, while the StatusBean values stay shared.
            return OnlineList.Clone() as Hashtable;
        }
        /// <summary>
        /// 判断是否在线
        /// </summary>
        /// <param name="key">jid/resource资源匹配</param>
        /// <returns></returns>
        public static bool IsOnline(string key)
        {
            List<StatusBean> t = GetStatuBean(key);
            if (t.Count == 0) return false;
            return true;
        }
        /// <summary>
        /// 获取当前用户资源数
        /// </summary>
        /// <param name="key">jid</param>
        /// <returns></returns>
        public static string GetResource(string key)
        {
            List<StatusBean> t = GetStatuBean(key);
            string[] statu = new string[t.Count];
            // With no resources the result is an empty string; otherwise the resources are
            // comma-joined, e.g. "pc,mobile".
            if (t.Count == 0) return "";
            for (int i = 0; i < t.Count; i++)
            {
                statu[i] = t[i].Resource;
            }
            return string.Join(",", statu);
        }

        public static StatusBean GetStatusBean(string jid,string res)
        {
            string key = jid + "/" + res;
            if (OnlineList.ContainsKey(key))
                return OnlineList[key] as StatusBean;
            return null;
        }
        /// <summary>
        /// 获取一个用户全部资源数信息
        /// </summary>
        /// <param name="jid"></param>
        /// <returns></returns>
        public static List<StatusBean> GetStatuBean(string jid)
        {
            List<StatusBean> datalist = new List<StatusBean>();
            foreach (DictionaryEntry o in OnlineList)
            {
                // Appending "/" to both sides matches the bare jid exactly: key "a@x/pc" becomes
                // "a@x/pc/", which matches "a@x/"; "ab@x/pc" does not match "a@x/"; a key "a@x"
                // with no resource also matches.
                if ((o.Key + "/").StartsWith(jid + "/"))
                {
                    datalist.Add((StatusBean)o.Value);
                }
            }
            return datalist;
        }
    }
}
