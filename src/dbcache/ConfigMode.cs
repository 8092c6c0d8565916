/*
 * Key–value configuration stored in the locationconfig table through DbManager. A process-wide
 * static Hashtable sits in front of the table, keyed by the user id followed by the key. Reads
 * check the Hashtable first, then query the database and cache any non-empty value found. Writes
 * change both. Values go into SQL text with single quotes doubled by Escape. Prefix operations use
 * instr(ckey, part)=1, which means the key starts with that part.
 */
using dravaza.sdk.win.util;
using System;
using System.Collections;
using System.Data;


namespace dravaza.sdk.win.dbcache
{
    /// <summary>
    /// 本地配置，以表数据存储
    /// </summary>	
    public  class ConfigMode
    {
        // KEY =userid+key
        private static Hashtable datastore = new Hashtable();
        /// <summary>
        /// This stays empty with the parameterless constructor, so cache keys are then the bare
        /// key.
        /// </summary>
        private string _userid = "";
        public DbManager msgDB = null;
        public ConfigMode()
        {
            msgDB = DbManager.getInstance() ;
        }
        public ConfigMode(String userid)
        {
             msgDB = DbManager.getInstance(userid);
             _userid = userid;
        }
        public void Close()
        {
            msgDB.Close();
        }
        public  void update(String key, String value)
        {
            // exist may query the database. A key found in neither the cache nor the table goes to
            // add instead.
            if (exist(key))
            {
                datastore[_userid + key] = value;
                
                string strSql = "update locationconfig set cvalue='" + Escape(value) + "' where ckey='" + Escape(key) + "'";

                // 更新到db
                msgDB.ExecSQL(strSql);
            }else{
                 add(key, value);
            }
           
        }
        public  void add(String key, String value)
        { 

            // A key that is already cached returns without touching the database, so add never
            // overwrites an existing value.
            if (datastore.ContainsKey(_userid + key)) return;
            datastore.Add(_userid + key, value);

            string strSql = "insert into locationconfig (cvalue,ckey,user)" +
                        "values('" + Escape(value) + "','" + Escape(key) + "','" + Escape(_userid) + "')";
            msgDB.ExecSQL( strSql);
        }

        public  void remove(String key)
        {
            // Removing a key that is not cached does nothing.
            datastore.Remove(_userid + key);
            string strSql = "delete from locationconfig where ckey='" + Escape(key) + "'";
            msgDB.ExecSQL( strSql);

        }

        public  void removeStartWith(String keypart)
        {

            // 内存
            string select = "select ckey from locationconfig where instr(ckey,'" + Escape(keypart) + "')=1 ";
            // The Hashtable cannot be searched by prefix, so matching keys are read from the table
            // first. This has to run before the delete below.
            DataTable dt = msgDB.GetData("t", select).Tables[0];
            foreach (DataRow dr in dt.Rows)
            {
                string key = dr["ckey"].ToString();
                datastore.Remove(_userid + key);
            }

            //  db
            string strSql = "delete from locationconfig where instr(ckey,'" + Escape(keypart) + "')=1 ";
            msgDB.ExecSQL( strSql);

        }

        public void removeAll()
        {
            // 内存
            string select = "select ckey from locationconfig";
            // As in removeStartWith, keys are read before the delete so their cached copies can be
            // evicted.
            DataTable dt = msgDB.GetData("t", select).Tables[0];
            foreach (DataRow dr in dt.Rows)
            {
                string key = dr["ckey"].ToString();
                datastore.Remove(_userid + key);
            }

            //  db
            string strSql = "delete from locationconfig ";

            msgDB.ExecSQL( strSql);
        }


        public  String get(String key)
        {
            string str_key = _userid + key;
            // 在内存
            string str = datastore.ContainsKey(str_key) ? Util.ObjectToString(datastore[str_key]) : "";

            // 在db,
            if (String.IsNullOrEmpty(str))
            {
                string sql = "select cvalue from locationconfig where ckey='" + Escape(key) + "'";
                str = msgDB.Get_Val_By_SQL(sql);
                if (String.IsNullOrEmpty(str))
                {
                    str = String.Empty;
                }
                else
                {
                    // A cached empty string stays in place. The ContainsKey check keeps Add from
                    // throwing on it.
                    if(!datastore.ContainsKey(str_key)) datastore.Add(str_key, str);
                }
            }
            return str;
        }


        /// <summary>
        /// 获得配置数据
        /// </summary>
        /// <param name="key">键</param>
        /// <returns></returns>
        public Hashtable getStartWith(String key)
        {
            // This reads straight from the database, neither using nor filling the cache. Keys in
            // the result are bare ckey values without the user id.
            string sql = "select ckey,cvalue from locationconfig where instr(ckey,'" + Escape(key) + "')=1";    
            DataTable dt = msgDB.GetData("table", sql).Tables[0];

            Hashtable ht = new Hashtable();
          
           string str = string.Empty;
           foreach (DataRow dr in dt.Rows)
           {
               key =  Convert.ToString(dr["ckey"]);
               str = Convert.ToString(dr["cvalue"]);
                // Empty keys and repeated keys are skipped, so the first row for each key wins.
                if (!String.IsNullOrEmpty(key) && !ht.Contains(key)) ht.Add(key, str);
            }
            return ht;
            
     }

        public bool exist(String key)
        {
            if(datastore.ContainsKey(_userid + key))return true;
  
            // 在db,
            string sql = "select count(1) cnt from locationconfig where ckey='" + Escape(key) + "' ";
            int  num = msgDB.Get_Num_By_SQL(sql);
             // Any count other than zero, for example 2 for duplicate rows, counts as existing.
             return (num==0)?false:true;
        }

        // 转义SQL字符串中的单引号
        private static string Escape(String s)
        {
            // Each quote is doubled, so it's becomes it''s. Null stays null, which adds nothing
            // when concatenated.
            return s == null ? null : s.Replace("'", "''");
        }

    }

}
