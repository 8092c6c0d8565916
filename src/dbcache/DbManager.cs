/*
 * Keeps one open SQLite connection for the signed-in user and runs every statement through it
 * under one static lock. getInstance(userid) opens or switches the database at
 * BaseDir/userid/im.db and creates the tables if needed. The parameterless getInstance only
 * returns the current instance, so it gives null until a user has been opened. DeptMode stores
 * each department as a row keyed by deptid, with the bean held as JSON.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using dravaza.sdk.win.Bean;
using Newtonsoft.Json;

namespace dravaza.sdk.win.dbcache
{
    /// <summary>
    /// 本地SQLite数据库，每个用户一个库，线程安全
    /// </summary>
    public class DbManager
    {
        private static DbManager instance = null;
        private static readonly object locker = new object();
        private SQLiteConnection conn;
        private string userid;

        /// <summary>
        /// Every statement is create-if-not-exists, so reopening a user's database keeps its data
        /// and only adds missing tables.
        /// </summary>
        private const string SCHEMA =
            "create table if not exists msg(id INTEGER PRIMARY KEY AUTOINCREMENT,account varchar(100),chatto varchar(100),sendedate DATETIME,sendertime DATETIME,content text,purenews text,msgtype varchar(40),msgid varchar(100),isread int default 0);" +
            "create table if not exists msg_ids(id INTEGER PRIMARY KEY AUTOINCREMENT,msgid varchar(100),msgdirection varchar(2),msgtype varchar(40),msgstate varchar(2),receipt int default 0,receipttime varchar(30),snap int default 0,snaptime varchar(30));" +
            "create table if not exists chat_session(sessionid varchar(100) PRIMARY KEY,account varchar(100),chatto varchar(100),msgtype varchar(40),content text,sendedate DATETIME,sendertime DATETIME,msgid varchar(100),unreadcount int default 0,isatme int default 0);" +
            "create table if not exists group_msg_read_record(msg_id varchar(100),jid text,groupid varchar(100),readcount int default 0);" +
            "create table if not exists locationconfig(ckey varchar(200),cvalue text,user varchar(100));" +
            "create table if not exists user_staff(jid varchar(100),deptid varchar(100),deptname varchar(200),nickname varchar(100),mobile varchar(40),spell varchar(100),account varchar(100),photo text,sex varchar(10),duty varchar(100));" +
            "create table if not exists dept(deptid varchar(100) PRIMARY KEY,pid varchar(100),datainfo text);";

        private DbManager(string userid)
        {
            this.userid = userid;
            string dir = Path.Combine(IMApplication.Instance().BaseDir, userid);
            Directory.CreateDirectory(dir);
            conn = new SQLiteConnection("Data Source=" + Path.Combine(dir, "im.db"));
            conn.Open();
            ExecSQL(SCHEMA);
        }

        public static DbManager getInstance(string userid)
        {
            lock (locker)
            {
                // The same userid returns the open instance. A different userid first closes the
                // old connection, so only one user's database is open at a time.
                if (instance != null && instance.userid == userid) return instance;
                if (instance != null) instance.Close();
                instance = new DbManager(userid);
                return instance;
            }
        }

        public static DbManager getInstance()
        {
            return instance;
        }

        public int ExecSQL(string sql)
        {
            // The static locker is shared with getInstance and Close, so statements from any
            // thread run one at a time and never while the instance is being switched.
            lock (locker)
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    return cmd.ExecuteNonQuery();
        }

        public DataSet GetData(string tableName, string sql)
        {
            DataSet ds = new DataSet();
            lock (locker)
                using (SQLiteDataAdapter da = new SQLiteDataAdapter(sql, conn))
                    da.Fill(ds, tableName);
            return ds;
        }

        private object Scalar(string sql)
        {
            lock (locker)
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    return cmd.ExecuteScalar();
        }

        /// <summary>
        /// 第一行第一列的数值，无记录时为0
        /// </summary>
        public int Get_Num_By_SQL(string sql)
        {
            object o = Scalar(sql);
            // ExecuteScalar gives DBNull for a SQL NULL such as max over an empty table; that also
            // maps to 0.
            return o == null || o is DBNull ? 0 : Convert.ToInt32(o);
        }

        public string Get_Val_By_SQL(string sql)
        {
            object o = Scalar(sql);
            // Null for no row or a SQL NULL, otherwise the value's text.
            return o == null || o is DBNull ? null : o.ToString();
        }

        public void Close()
        {
            lock (locker)
            {
                conn.Close();
                // The shared instance is cleared only if it still points here, so closing an older
                // instance leaves a newer one in place.
                if (instance == this) instance = null;
            }
        }
    }

    /// <summary>
    /// 部门缓存，datainfo为DeptBean的JSON
    /// </summary>
    public class DeptMode
    {
        /// <summary>
        /// Holds whatever instance is current when this DeptMode is created.
        /// </summary>
        private DbManager msgDB = DbManager.getInstance();

        public void Clear()
        {
            msgDB.ExecSQL("delete from dept");
        }

        public DataTable queryChild(DeptBean filter)
        {
            return msgDB.GetData("t", "select * from dept where pid='" + parseSQL(filter.DeptId) + "'").Tables[0];
        }

        public void update(DeptBean bean)
        {
            // insert or replace on the deptid primary key makes this an upsert, so saving the same
            // department twice leaves one row.
            msgDB.ExecSQL("insert or replace into dept(deptid,pid,datainfo)values('" + parseSQL(bean.DeptId) + "','" + parseSQL(bean.Pid) + "','" + parseSQL(JsonConvert.SerializeObject(bean)) + "')");
        }

        private string parseSQL(string value)
        {
            // Single quotes are doubled so the value stays inside the quoted literal, e.g. a'b
            // becomes a''b. Null becomes an empty string, so a null Pid matches pid=''.
            return value == null ? "" : value.Replace("'", "''");
        }
    }
}
