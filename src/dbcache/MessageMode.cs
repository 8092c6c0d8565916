using System;
using System.Collections.Generic; 
using System.Web;
using System.Threading; 
using System.Data.SqlTypes;  
using System.Data; 
using System.Collections;
using dravaza.sdk.win.Bean;
using dravaza.sdk.win.Client;
using dravaza.sdk.win.Log;
using dravaza.sdk.win.util;
using Newtonsoft.Json;

namespace dravaza.sdk.win.dbcache
{
    public class MessageMode
    {
        /// <summary>
        /// 没页显示条数默认50
        /// </summary>
        private int pageCount = 50;
        public int PageCount
        {
            get { return pageCount; }
            set { pageCount = value; }
        }

        /// <summary>
        /// Each field boxes its own 0, so these are three distinct lock objects. Being static, each
        /// is shared by every instance, whichever user database the instance opened.
        /// </summary>
        private static Object lockWriteMsgKey = 0;

        private static Object lockWriteDescKey = 0;

        private static Object lockQueryKey = 0;

        public DbManager msgDB = null;

        /// <summary>
        /// Becomes 1 only after this process creates the table. While the table already exists it
        /// stays 0, so the sqlite_master check runs again on each call.
        /// </summary>
        private static int snapchat_list_exist = 0; 

        public MessageMode()
        {
            msgDB = DbManager.getInstance();
        }

        public MessageMode(string userid)
        {
            msgDB = DbManager.getInstance(userid);
        }

        //数据库关闭
        public void Close()
        {
            msgDB.Close();
        }

        public System.Data.DataTable getFileList(string jid, string key, string lastid)
        {
            string sql = "select id,chatto,account,strftime('%m-%d',sendedate)||' '||strftime('%H:%M',sendertime) sendedate,content from  msg where (content like '{file://%'  or content like '{%\"code\":%\"message_file\"%')";
            sql += " and (chatto='" + parseSQL(jid) + "' or account='" + parseSQL(jid) + "')";
            if (!string.IsNullOrEmpty(lastid))
            {
                long lastIdValue;
                // A lastid that does not parse as a long is ignored, and the first page is
                // returned instead.
                if (long.TryParse(lastid, out lastIdValue))
                {
                    sql += " and id<" + lastIdValue;
                }
            }
            if (!string.IsNullOrEmpty(key))
            {
                sql += " and content like '%" + parseSQL(key) + "%'";
            }
            // Newest first, at most 20 rows. Pass the smallest id returned as lastid to get the
            // next page.
            sql += " order by sendedate desc,sendertime desc limit 0,20";

            return msgDB.GetData("t", sql).Tables[0]; 
        }

        public System.Data.DataTable getChatPicList(string jid, string lastid)
        {
            // Picture messages are either text starting with {[ or JSON carrying a message_pic
            // code.
            string sql = "select id,chatto,account,strftime('%m-%d',sendedate)||' '||strftime('%H:%M',sendertime) sendedate,content from  msg where (content like '{[%' or content like '{%\"code\":%\"message_pic\"%') ";
            sql += " and (chatto='" + parseSQL(jid) + "' or account='" + parseSQL(jid) + "')";
            if (!string.IsNullOrEmpty(lastid))
            {
                long lastIdValue;
                if (long.TryParse(lastid, out lastIdValue))
                {
                    sql += " and id<" + lastIdValue;
                }
            }
            sql += " order by sendedate desc,sendertime desc limit 0,20";
            return msgDB.GetData("t", sql).Tables[0]; 
        }

        #region 阅后即焚

        public List<string> getSnapChatList(string from)
        {
            DataTable table = null;
            if (snapchat_list_exist == 0)
            {
                string sql = "SELECT 1 FROM sqlite_master where type='table' and name='snapchat_list'";
                table = msgDB.GetData("data", sql).Tables[0];
                if (table.Rows.Count == 0)
                {
                    // A table that has just been created is empty, so the list is returned without
                    // querying it.
                    sql = "create table snapchat_list(ACCOUNT varchar(40),CHATTO varchar(40))";
                    msgDB.ExecSQL(sql);
                    snapchat_list_exist = 1;
                    return new List<string>();
                }
            }

            string sql2 = "select chatto from snapchat_list where ACCOUNT='" + parseSQL(from) + "'";
            table = msgDB.GetData("data", sql2).Tables[0];
            List<string> list = new List<string>();
            foreach (DataRow dr in table.Rows)
            {
                list.Add(dr["chatto"].ToString());
            }
            return list;
        }

        /**
         * 清除过期阅后即焚
         */
        public void clearSnapChat()
        {
            // snaptime is compared in local time. Rows whose snaptime is null, as set by setSnap,
            // never satisfy <=, so they stay until updateSnapTime gives them a deadline.
            string sql = "delete from msg where msgid in (select msgid from msg_ids where snap=1 and snaptime<=datetime('now','localtime'))";
            msgDB.ExecSQL(sql);
        }

        /**
         * 修改
         */
        public int updateSnapTime(string msgid, long deletetimelong)
        {
            // The deadline is counted from now in local time. For example, deletetimelong 30 gives
            // a snaptime 30 seconds ahead.
            string sql = "update msg_ids set snap=1, snaptime=datetime('now','localtime','+" + deletetimelong + " seconds') where msgid='" + parseSQL(msgid) + "'";
            return msgDB.ExecSQL(sql);
        }

        public int setSnap(string msgid)
        {
            // Flags the message as snap without a deadline, so clearSnapChat and getSnapMessage
            // skip it until updateSnapTime sets one.
            string sql = "update msg_ids set snap=1,snaptime=null where msgid='" + parseSQL(msgid) + "'";
            return msgDB.ExecSQL(sql);
        }

        public bool HasSnapMessage()
        {
            // Counts every snap-flagged message whatever its snaptime, unlike getSnapMessage,
            // which returns only those already due.
            string sql = "select a.account,a.chatto,a.msgid,a.msgtype from msg a ,msg_ids b where a.msgid=b.msgid and b.snap=1";
            DataTable table = msgDB.GetData("data", sql).Tables[0];
            return table.Rows.Count == 0 ? false : true;
        }

        public List<MessageBean> getSnapMessage()
        {
            string sql = "select a.account,a.chatto,a.msgid,a.msgtype from msg a ,msg_ids b where a.msgid=b.msgid and b.snap=1  and snaptime<=datetime('now','localtime')";
            DataTable table = msgDB.GetData("data", sql).Tables[0];
            List<MessageBean> list = new List<MessageBean>();
            foreach (DataRow dr in table.Rows)
            {
                // Only id, sender and receiver are filled. The type is always chat here, whatever
                // the msgtype column holds.
                MessageBean msg = new MessageBean(dr["msgid"].ToString(), dr["account"].ToString(),
                        dr["chatto"].ToString(), "", "", IMConst.IM_MESSAGE_TYPE.chat, "");
                list.Add(msg); 
            }
            return list;
        }

        /**
	     * 添加阅后即焚聊天
	     */
        public int addSnapChat(string from, string chatto)
        {
            // Does not check for an existing pair. Adding the same pair twice stores two rows,
            // getSnapChatList then returns that chatto twice, and removeSnapChat deletes both.
            string sql = "insert into snapchat_list(ACCOUNT,CHATTO)values('" + parseSQL(from) + "','" + parseSQL(chatto) + "')";
            return msgDB.ExecSQL(sql);
        }

        public int removeSnapChat(string from, string chatto)
        {
            string sql = "delete from snapchat_list where ACCOUNT='" + parseSQL(from) + "' and  CHATTO='" + parseSQL(chatto) + "'";
            return msgDB.ExecSQL(sql);
        }

        #endregion

        public void writeMsg(MessageBean m)
        {
            // Serializes inserts through the shared static lock. Callers that use insert directly
            // do not take this lock.
            lock (lockWriteMsgKey)
            {
                insert(m);
            }
        }

        public void writeSystemMessage(string msg_text)
        {
            string content = "<div style='font-size:14px;cursor:default;line-height:25px;'><span>" + msg_text + "</span></div>";
         }

        public void clear()
        {
            string sql = "delete from msg";
            msgDB.ExecSQL(sql);
        }

        public void insert(Object mp)
        {
            // "0" turns message saving off. An empty value counts as unset: it is stored as "1"
            // and this message is saved.
            string saverecord = IMApplication.Instance().Cache.get("config_saverecord");
            if (saverecord != string.Empty)
            {
                if (saverecord.Equals("0")) return;
            }
            else
            {
                IMApplication.Instance().Cache.add("config_saverecord", "1");
            }
            MessageBean mb = (MessageBean)mp;
            Hashtable beaninfo = mb.GetBean();
            if (IMApplication.Debug)
            {
                Console.Write(" 保存消息:" + beaninfo["id"].ToString() + "\r\n");
            }
            // Date and time go into separate columns. TimeOfDay.ToString gives hh:mm:ss, plus
            // seven fraction digits when the time has a fractional part. Queries rebuild the full
            // moment with sendedate||' '||sendertime.
            DateTime sendDateTime = DateTime.Parse(beaninfo["sendtime"].ToString());
            string sendedate = sendDateTime.Date.ToString("yyyy-MM-dd");
            string sendertime = sendDateTime.TimeOfDay.ToString();
            string cont = beaninfo["content"].ToString();
            // Non-string content, such as a parsed JSON object, is stored as its JSON text.
            if (!beaninfo["content"].GetType().Name.Equals("String"))
            {
                cont = JsonConvert.SerializeObject(beaninfo["content"]);
            }
            string iMUser = IMSession.Instance().IMUser;
            string from = beaninfo["from"].ToString();
            string to = beaninfo["to"].ToString();
            string type = beaninfo["type"].ToString();
            // Escaped once and reused for content, for purenews and for the chat_session row.
            string content = parseSQL(cont);
            string sql = "insert into msg(id,account,chatto,sendedate,sendertime,content,purenews,msgtype,msgid,isread)values(" +
                "null,'" + parseSQL(from) + "','" + parseSQL(to) + "','" + sendedate + "','" + sendertime + "','" + content + "','" + content + "','" + parseSQL(type) + "','" + parseSQL(beaninfo["id"].ToString()) + "'," + (type.Equals("groupchat") && from.Equals(iMUser) ? "1" : "0") + ")";
            msgDB.ExecSQL(sql);
             
            bool isFrom = from.Equals(iMUser); 
            // A one-to-one session is keyed by the other party. A group session is keyed by the
            // group id in to.
            string sessionId = isFrom ? to : from;
            int unread = isFrom ? 0 : 1;
            int isAtMe = 0;
            if (type.Equals("groupchat"))
            {
                sessionId = to;
                if (!isFrom)
                {
                    string nick = IMSession.Instance().UserInfo["nick_name"].ToString();
                    // Needs a space after the nickname, so a mention at the very end of the text
                    // is not counted.
                    if (content.IndexOf("@" + nick + " ") > -1) isAtMe = 1;
                }
            }
            // Check-then-insert on chat_session runs under a shared static lock, so two writes for
            // the same new session cannot both insert.
            lock (lockWriteDescKey) {
            if (msgDB.Get_Num_By_SQL("select 1 from chat_session where sessionid='" + parseSQL(sessionId) + "'") == 0)
            {
                sql = "insert into chat_session(sessionid,account,chatto,msgtype,content,sendedate,sendertime,msgid,unreadcount,isatme)values('" + parseSQL(sessionId) + "','" + parseSQL(from) + "','" + parseSQL(to) + "','" + parseSQL(type) + "','" + content + "','" + sendedate + "','" + sendertime + "','" + parseSQL(beaninfo["id"].ToString()) + "'," + unread + "," + isAtMe + ")";
            }
            else
            {
                // An outgoing message resets unreadcount to 0, while an incoming one adds 1.
                // isatme accumulates the number of mentions.
                sql = "update chat_session set account='" + parseSQL(from) + "',chatto='" + parseSQL(to) + "',content='" + content + "',sendedate='"
                    + sendedate + "',sendertime='" + sendertime + "',msgid='" + parseSQL(beaninfo["id"].ToString()) + "',unreadcount=" + (unread == 0 ? "0" : "unreadcount+1") + ",isatme=isatme+" + isAtMe + " where sessionid='" + parseSQL(sessionId) + "'";

            }
            msgDB.ExecSQL(sql);
            }
        }


        public void deleteChatSession(string sessionid)
        {
            string sql = "delete from chat_session where sessionid='" + parseSQL(sessionid) + "'";
            msgDB.ExecSQL(sql);
        }
         
        #region 重复过滤

        public void clearRepeat(string msgid, bool issend, string typecode)
        {
            // msgdirection is "0" for sent and "1" for received. The row starts with msgstate '0'
            // and receipt 0.
            string sql = "insert into msg_ids(id,msgid,msgdirection,msgtype,msgstate,receipt)values(null,'" + parseSQL(msgid) + "','" + (issend ? "0" : "1") + "','" + parseSQL(typecode) + "','0',0)";
            msgDB.ExecSQL(sql);

        }

        public bool checkRepeat(string msgid, bool issend)
        {
            // An empty id is reported as a repeat, so such messages are dropped.
            if (string.IsNullOrEmpty(msgid)) return true;
            // Only rows with an empty msgtype count. The first call records the id, so a second
            // call with the same id returns true.
            string sql = "select count(1) cnt from msg_ids where msgid='" + parseSQL(msgid) + "' and msgtype=''";
            int i = msgDB.Get_Num_By_SQL(sql);
            if (i == 0)
            {
                clearRepeat(msgid, issend, "");
            }
            return i == 0 ? false : true;
        }

        #endregion

        #region 回执

        public void setReceipt(string msgid)
        {
            // Strips the "sas-" prefix so the receipt matches the id as stored.
            if (msgid.StartsWith("sas-")) msgid = msgid.Substring(4);
            string sql = "update msg_ids set receipt=1,receipttime=datetime('now','localtime') where msgid = '" + parseSQL(msgid) + "'";
            msgDB.ExecSQL(sql);
        }

        public void setReceipt(string msgid, string time)
        {
            if (msgid.StartsWith("sas-")) msgid = msgid.Substring(4);
            if (IMApplication.Debug)
            {
                Console.Write(" 回执消息:" + msgid + "\r\n");
            }
            // With no time given, the receipt time is the current local time.
            if (string.IsNullOrEmpty(time)) setReceipt(msgid);
            else
            {
                string sql = "update msg_ids set receipt=1,receipttime='" + parseSQL(time) + "' where msgid = '" + parseSQL(msgid) + "'";
                msgDB.ExecSQL(sql);
            }

        }

        public DataTable getNoReceiptList(string jid)
        {
            // Lists messages sent to jid that have no receipt yet, oldest first.
            string sql = "select a.content,b.msgid from msg a ,msg_ids b where a.msgid=b.msgid and a.CHATTO='" + parseSQL(jid) + "' and b.receipt=0 order by a.sendeDate,a.senderTime";
            DataTable table = msgDB.GetData("data", sql).Tables[0];
            return table;
        }
        #endregion

        /// <summary>
        /// 联系人，最近聊天记录
        /// </summary>
        /// <returns></returns>
        public DataTable getRosterChatList()
        {
            IMSession session = IMSession.Instance();
            string iMUser = session.IMUser;
            string nick = session.UserInfo["nick_name"].ToString();
            // sessionid is also exposed as id.
            string sql = "select *,sessionid id from  chat_session order by sendedate desc,sendertime desc";

            DataTable table = msgDB.GetData("data", sql).Tables[0];

            return table;
        }

        public void SetIsRead(string msgid)
        {
            string sql = "update msg set isread=1 where isread=0 and msgid='" + parseSQL(msgid) + "'";
            msgDB.ExecSQL(sql);
        }
        public void SetIsRead(string type, string userid)
        {
            if (string.IsNullOrEmpty(userid)) return;

            // A null type is treated as one-to-one chat. Only messages from userid to the current
            // user are marked, and that session's unread counter is reset. Types not listed here
            // change nothing.
            if (type == null || type.Equals("chat") || type.Equals("serviceaccount") || type.Equals("business_message"))
            {
                string iMUser = IMSession.Instance().IMUser;
                string sql = "update msg set isread=1 where isread=0 and (account='" + parseSQL(userid) + "' and chatto='" + parseSQL(iMUser) + "')";
                msgDB.ExecSQL(sql);
                msgDB.ExecSQL("update chat_session set unreadcount=0 where sessionid='" + parseSQL(userid) + "'");
            }
            else if (type.Equals("broadcast"))
            {
                // Marks every broadcast message, whatever userid is.
                string sql = "update msg set isread=1 where isread=0 and msgtype='broadcast'";
                msgDB.ExecSQL(sql);
                msgDB.ExecSQL("update chat_session set unreadcount=0 where msgtype='broadcast'");
            }
            else if (type.Equals("groupchat"))
                SetGroupIsRead(userid);

        }

        public void SetGroupIsRead(string groupid)
        {
            if (string.IsNullOrEmpty(groupid)) return;

            string sql = "update msg set isread=1 where isread=0 and chatto='" + parseSQL(groupid) + "'";
            msgDB.ExecSQL(sql);
            // Opening a group also clears the mention counter.
            msgDB.ExecSQL("update chat_session set unreadcount=0,isatme=0 where sessionid='" + parseSQL(groupid) + "'");
        }

        public void SetGroupIsRead(string groupid, string jid, string msgid)
        {
            // The jid column is a comma list with commas at both ends, for example ",a,b,". This
            // lets IndexOf(",a,") match whole ids only.
            string sql = "select jid from group_msg_read_record where msg_id='" + parseSQL(msgid) + "'";
            string jids = msgDB.Get_Val_By_SQL(sql);
            if (string.IsNullOrEmpty(jids))
            {
                sql = "insert into group_msg_read_record(msg_id,jid,groupid,readcount)values('" + parseSQL(msgid) + "','," + parseSQL(jid) + ",','" + parseSQL(groupid) + "',1)";
                msgDB.ExecSQL(sql);
            }
            else
            {
                // A repeat read is ignored, so readcount counts each reader once.
                if (jids.IndexOf("," + jid + ",") > -1) return;// 读过
                sql = "update group_msg_read_record set jid=jid||'" + parseSQL(jid) + ",',readcount=readcount+1 where msg_id='" + parseSQL(msgid) + "'";
                msgDB.ExecSQL(sql);
            }
            // Only the current user's own read clears the group session counters.
            if (jid.Equals(IMSession.Instance().IMUser))
            {
                msgDB.ExecSQL("update chat_session set unreadcount=0,isatme=0 where sessionid='" + parseSQL(groupid) + "'");
            }
        }
        public List<string> GetGroupMsgReadList(string groupid, string msgid)
        {
            string sql = "select jid from group_msg_read_record where msg_id='" + parseSQL(msgid) + "'";
            DataTable table = msgDB.GetData("data", sql).Tables[0];
            List<string> result = new List<string>();
            if (table.Rows.Count == 0) return result;
            // Splitting ",a,b," yields empty first and last entries, which are skipped.
            string[] jids = table.Rows[0]["jid"].ToString().Split(',');

            foreach (string jid in jids)
            {
                if (jid.Equals(""))
                {
                    continue;
                }
                result.Add(jid);
            }
            return result;
        }

        /// <summary>
        /// 更新消息
        /// </summary>
        /// <param name="msg">实例</param>
        public void update(MessageBean msg)
        {
            // Messages without an id are left unchanged.
            if (string.IsNullOrEmpty(msg.Id)) return;
            Hashtable beaninfo = msg.GetBean();
            string sql = "update msg set content='" + parseSQL(beaninfo["content"].ToString()) + "',purenews='" + parseSQL(beaninfo["html"].ToString()) + "' where msgid='" + parseSQL(msg.Id) + "'";
            msgDB.ExecSQL(sql);
        }

        public bool exist(MessageBean msg)
        {
            if (string.IsNullOrEmpty(msg.Id)) return false;
            string sql = "select 1 from msg where msgid='" + parseSQL(msg.Id) + "'";
            int index = msgDB.Get_Num_By_SQL(sql);
            // True only when the lookup yields exactly 1.
            return index == 1 ? true : false;
        }

        /// <summary>
        /// 删除消息
        /// </summary>
        /// <param name="msg">实例</param>
        public void delete(MessageBean msg)
        {
            string sql = "";
            // With an id, one message is deleted. Otherwise the bean's fields act as a filter.
            if (!msg.Id.Equals(""))
            {
                sql = "delete from msg where msgid='" + parseSQL(msg.Id) + "'";
                msgDB.ExecSQL(sql);
            }
            else
            {
                Hashtable beaninfo = msg.GetBean();
                DateTime sendDateTime = DateTime.Parse(beaninfo["sendtime"].ToString());
                // A past sendtime deletes rows on or before it. Because a date-only value sorts
                // before the same day with a time, every row of that day matches. A sendtime now
                // or later applies no date limit.
                if (sendDateTime < DateTime.Now)
                {
                    string time = sendDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                    sql = "delete from msg where sendedate<='" + time + "'";
                }
                else
                {
                    sql = "delete from msg where 1=1";
                }

                if (!beaninfo["to"].Equals(""))
                {
                    string to = parseSQL(beaninfo["to"].ToString());
                    if (beaninfo["type"].Equals("groupchat"))
                    {
                        sql += " and chatto='" + to + "'";
                    }
                    else
                    {
                        string userid = parseSQL(IMSession.Instance().IMUser);
                        // Prefix matching covers both directions of the conversation.
                        sql += " and ((account like '" + userid + "%' and chatto like '" + to + "%') or " +
                        "(account like '" + to + "%' and chatto like '" + userid + "%'))";
                    }
                }

                if (!beaninfo["type"].Equals(""))
                    sql += " and msgtype='" + parseSQL(beaninfo["type"].ToString()) + "'";

                string cont = beaninfo["content"].ToString();
                if (!cont.Equals(""))
                {
                    // A % would act as a wildcard inside like, so instr on purenews is used to
                    // search for the text literally.
                    if (cont.IndexOf("%") > -1)
                        sql += " and instr(purenews,'" + parseSQL(cont) + "')>0";
                    else
                        sql += " and content like '%" + parseSQL(cont) + "%'";
                }
                msgDB.ExecSQL(sql);
            }

        }

        /*
         * 获取该条件下总的记录数
         */
        public int getReocrdCount(MessageBean condition)
        {
            string sql = "select count(*) from msg where 1=1 " + getCondition(condition);
            return msgDB.Get_Num_By_SQL(sql);
        }

        public int getReocrdCount()
        {
            string sql = "select count(*) from msg";
            return msgDB.Get_Num_By_SQL(sql);
        }

        public int getPageCount(bool flag)
        {
            string sql = "select count(*) from msg";

            int sum = msgDB.Get_Num_By_SQL(sql);

            if (flag)
            {
                // flag adds 50 to the page size. For example, PageCount 50 with 120 rows gives
                // pages of 100, so 2 pages; without flag it gives 3.
                int hasover = sum % (PageCount + 50);
                int results = sum / (PageCount + 50);
                return hasover > 0 ? results + 1 : results;
            }
            else
            {
                int hasover = sum % PageCount;
                int results = sum / PageCount;
                return hasover > 0 ? results + 1 : results;
            }
        }

        public int getPageCount(MessageBean condition, bool flag)
        {
            string sql = "select count(*) from msg where 1=1 " + getCondition(condition);

            int sum = msgDB.Get_Num_By_SQL(sql);
            if (flag)
            {
                int hasover = sum % (PageCount + 50);
                int results = sum / (PageCount + 50);
                return hasover > 0 ? results + 1 : results;
            }
            else
            {
                int hasover = sum % PageCount;
                int results = sum / PageCount;
                return hasover > 0 ? results + 1 : results;
            }
        }

        public DataTable getMsg_MsgID_Before(MessageBean condition, int pageCount)
        {
            Hashtable beaninfo = condition.GetBean();
            string id = Util.ObjectToString(condition.Id);
            string sql = "select id from msg where msgid='" + parseSQL(id) + "'";
            int beforeId = msgDB.Get_Num_By_SQL(sql);
            // An unknown msgid returns null rather than an empty table.
            if (beforeId <= 0) return null;

            string filter = " 1=1 ";
            string type = condition.GetMessageType();
            filter += " and a.msgtype='" + parseSQL(type) + "'";
            string to = parseSQL(condition.To);
            if (type.Equals("chat"))
            {
                string from = parseSQL(beaninfo["from"].ToString());
                filter += " and ((account like '" + from + "%' and chatto like '" + to + "%') or " +
                "(account like '" + to + "%' and chatto like '" + from + "%'))";
            }
            else
            {
                filter += " and chatto='" + to + "'";
            }
            // The inner query takes the newest pageCount rows before the anchor id, and the outer
            // query re-sorts them oldest first. readcount comes from the read record for groupchat
            // (null when nobody has read it), from isread for chat, and is 0 otherwise.
            sql = "select * from (select a.*,b.snap,b.snaptime,case a.msgtype when 'groupchat' then (select readcount from group_msg_read_record where msg_id=a.msgid) when 'chat' then a.isread else 0 end readcount from msg a left join msg_ids b on a.msgid=b.msgid where a.id <" + beforeId + " and " + filter + " order by sendedate desc,sendertime desc limit 0," + pageCount + ") a order by sendedate,sendertime";
            DataTable table = msgDB.GetData("data", sql).Tables[0];
            return table;

        }
        public DataTable getMsg(MessageBean condition, int pageno, bool fs)
        {
            // fs chooses 100 or 50 rows per page. The PageCount property is not used here.
            if (fs) return getMsg(condition, pageno, 100);
            else
                return getMsg(condition, pageno, 50);
        }

        public DataTable getMsg(MessageBean condition, int pageno, int pageCount)
        {
            return getMsg(condition, pageno, pageCount, false);
        }

        public DataTable getNoreadMsgIds(string chattype, string from)
        {
            string sql = "";
            if (chattype.Equals("groupchat"))
            {
                sql = "select account, msgid from msg where chatto='" + parseSQL(from) + "' and isread=0 and msgtype='groupchat'";

            }
            else if (chattype.Equals("chat"))
            {
                sql = "select account, msgid from msg where account='" + parseSQL(from) + "' and isread=0 and msgtype='chat'";

            }
            else
            {
                // Chat types other than groupchat and chat return null.
                return null;
            }

            DataTable table = msgDB.GetData("data", sql).Tables[0];
            return table;

        }

        public DataTable getMsg(MessageBean condition, int pageno, int pageCount, bool orderByDesc)
        {
            string sql = "";
            if (orderByDesc)
            {
                sql = "select a.*,b.snap,b.snaptime,case a.msgtype when 'groupchat' then (select readcount from group_msg_read_record where msg_id=a.msgid) when 'chat' then a.isread else 0 end readcount from msg a left join msg_ids b on a.msgid=b.msgid where a.id in (select id from msg where 1=1" + getCondition(condition);
                // The offset is (pageno-1)*pageCount, and page 1 holds the newest rows. For
                // example, page 3 of 50 covers rows 100 to 149 counted from the newest.
                sql += " order by sendedate desc,sendertime desc limit " + (pageno - 1) * pageCount + "," + pageCount + ") order by a.sendedate desc,a.sendertime desc";
            }
            else
            {
                sql = "select a.*,b.snap,b.snaptime,case a.msgtype when 'groupchat' then (select readcount from group_msg_read_record where msg_id=a.msgid) when 'chat' then a.isread else 0 end readcount from msg a left join msg_ids b on a.msgid=b.msgid where a.id in (select id from msg where 1=1" + getCondition(condition);
                sql += " order by sendedate desc,sendertime desc limit " + (pageno - 1) * pageCount + "," + pageCount + ") order by a.sendedate,a.sendertime";
            }

            DataTable table = msgDB.GetData("data", sql).Tables[0];
            return table;

        }

        public Hashtable getMessageInfo(string msgid)
        {
            string sql = "select * from msg where msgid='" + parseSQL(msgid) + "'";
            DataTable table = msgDB.GetData("data", sql).Tables[0];
            // Returns null when the message is not found. Keys are the column names.
            if (table.Rows.Count == 0) return null;
            Hashtable result = new Hashtable();
            DataRow dr = table.Rows[0];
            for (int i = 0; i < dr.Table.Columns.Count; i++)
            {
                result.Add(dr.Table.Columns[i].ColumnName, dr[i]);
            }
            return result;
        }

        public DataTable getMsg()
        {
            string sql = "select * from msg";
            sql += " order by sendedate asc,sendertime asc ";
            DataTable table = msgDB.GetData("data", sql).Tables[0];
            return table;
        }
        private string parseSQL(string value)
        {
            // Doubles single quotes for use inside SQL string literals. Null becomes an empty
            // string.
            return value == null ? "" : value.Replace("'", "''");
        }

        public bool IsSearch
        {
            get { return isSearch; }
            set { isSearch = value; }
        }

        private bool isSearch = false;

        private string getCondition(MessageBean condition)
        {

            string sql = "";
            Hashtable beaninfo = condition.GetBean();
            if (!string.IsNullOrEmpty(condition.Id))
            {
                // A message id overrides every other filter.
                return " and msgid='" + parseSQL(condition.Id) + "'";
            }

            string type = condition.GetMessageType();

            if (type != null && !type.Equals(""))
                sql += " and msgType='" + parseSQL(type) + "'";

            if (beaninfo["sendtime"] != null && !"".Equals(beaninfo["sendtime"]))
            {
                DateTime sendtime = DateTime.Parse(beaninfo["sendtime"].ToString());
                string time = sendtime.ToString("yyyy-MM-dd HH:mm:ss");

                DateTime monthStart = DateTime.Now;
                // monthStart is the first day of the current month.
                monthStart = monthStart.AddDays(-DateTime.Now.Day + 1);
                string monthStartText = monthStart.ToString("yyyy-MM-dd");
                // Search matches the exact day. Otherwise a sendtime on the first of the current
                // month adds no time filter, a sendtime today compares full date and time, and any
                // other day keeps rows from that date on.
                if (IsSearch)
                {
                    sql += " and sendedate=date('" + time + "')";
                }
                else
                { //当月第一天
                    if (!sendtime.ToString("yyyy-MM-dd").Equals(monthStartText))
                    {

                        if (!sendtime.ToString("yyyy-MM-dd").Equals(DateTime.Today.ToString("yyyy-MM-dd")))
                            sql += " and sendedate>=date('" + time + "')";
                        else
                            sql += " and datetime(sendedate||' '||sendertime)>=datetime('" + time + "')";
                    }
                }
            }

            string from = beaninfo["from"].ToString();
            string to = beaninfo["to"].ToString();

            if (type.Equals("chat") || type.Equals("broadcast"))
            {
                // With both sides given, the conversation is matched in both directions, and from
                // equal to to matches either side. With one side only, a substring match is used.
                if (!"".Equals(from) && !"".Equals(to))
                {
                    if (from.Equals(to)) sql += " and (account like '" + parseSQL(from) + "%' or chatto like '" + parseSQL(to) + "%')";
                    else
                        sql += " and ((account like '" + parseSQL(from) + "%' and chatto like '" + parseSQL(to) + "%') or " +
                        "(account like '" + parseSQL(to) + "%' and chatto like '" + parseSQL(from) + "%'))";
                }
                else
                {
                    if (!"".Equals(to))
                    {
                        sql += " and chatto like '%" + parseSQL(to) + "%'";
                    }
                    else if (!"".Equals(from))
                    {
                        sql += " and account like '%" + parseSQL(from) + "%'";
                    }
                }
            }
            else if (type.Equals("business_message"))
            {

                // Business messages match to as a substring and from exactly.
                sql += " and chatto like '%" + parseSQL(to) + "%' and account='" + parseSQL(from) + "'";
            }
            else
            {
                // For all other types, chatto is filtered by the from field.
                sql += " and chatto = '" + parseSQL(from) + "'";
            }

            string cont = beaninfo["content"].ToString();
            if (!cont.Equals(""))
            {
                if (cont.IndexOf("%") > -1)
                    sql += " and instr(purenews,'" + parseSQL(cont) + "')>0";
                else
                    sql += " and content like '%" + parseSQL(cont) + "%'";
            }
            return sql;
        }
    }
}
