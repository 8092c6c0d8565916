/*
 * Stores and reads staff records in a local user_staff table through the DbManager obtained in the
 * constructor. Each statement is built as SQL text, with every string value first passed through
 * parseSQL. update does an insert-or-update keyed on jid: exist checks for the row, then either
 * insert or an UPDATE runs. delete removes rows by jid or by department, and query and
 * queryDeptChild return matching rows as a DataTable.
 */
using System;
using System.Web;
using System.Data.SqlTypes;  
using System.Data; 
using dravaza.sdk.win.Log;

namespace dravaza.sdk.win.dbcache
{
    public class StaffMode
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
         
        private static Object lockWriteMsgKey = 0;

        private static Object lockWriteDescKey = 0;

        private static Object lockQueryKey = 0;

        public DbManager msgDB = null;
         
        /// <summary>
        /// Both constructors set msgDB from DbManager.getInstance, with or without a user id, and
        /// every query method and Close go through that field.
        /// </summary>
        public StaffMode()
        {
            msgDB = DbManager.getInstance();
        }

        public StaffMode(string userid)
        {
            msgDB = DbManager.getInstance(userid);
        }

        //数据库关闭
        public void Close()
        {
            msgDB.Close();
        }

        /// <summary>
        /// Writes one new row with no check for an existing jid. Sex is turned into text with
        /// Convert.ToString before it is quoted like the other values.
        /// </summary>
        public void insert(dravaza.sdk.win.Bean.StaffBean m)
        {
            if (IMApplication.Debug)
            {
                Console.Write(" 保存人员:" + m.Name + "\r\n");
               new LogWrite("Debug","setReceipt","保存人员：\r\n",m.Name);
            }
            {
                string sql = "insert into user_staff(jid,deptid,deptname,nickname,mobile,spell,account,photo,sex)values('" + parseSQL(m.Jid) + "','" + parseSQL(m.DeptId) + "','" + parseSQL(m.DeptName) + "','" + parseSQL(m.Name) + "','" + parseSQL(m.Mobile) + "','" + parseSQL(m.Spell) + "','" + parseSQL(m.LoginAccount) + "','" + parseSQL(m.Photo) + "','" + parseSQL(Convert.ToString(m.Sex)) + "')";
                msgDB.ExecSQL(sql);
            }

        }

        /// <summary>
        /// If exist finds no row for this jid, the record is inserted and any failure is printed
        /// and rethrown. Otherwise the existing row is updated.
        /// </summary>
        public void update(dravaza.sdk.win.Bean.StaffBean m)
        {
            if (!exist(m))
            {
                try
                {
                    insert(m);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    throw;
                }
            }
            else
            {
                // The account column is written only by insert, so this UPDATE leaves a stored
                // account unchanged. jid is used only as the key and is never changed.
                string sql = "update user_staff set deptid='" + parseSQL(m.DeptId) + "',deptname='" + parseSQL(m.DeptName) + "',nickname='" + parseSQL(m.Name) + "',mobile='" + parseSQL(m.Mobile) + "',spell='" + parseSQL(m.Spell) + "',photo='" + parseSQL(m.Photo) + "',sex='" + parseSQL(Convert.ToString(m.Sex)) + "' where jid='" + parseSQL(m.Jid) + "'";
                msgDB.ExecSQL(sql);
            }

        }

        //清除人员表
        public void Clear()
        {
            string sql = "delete from user_staff ";
            msgDB.ExecSQL(sql);

        }

        /// <summary>
        /// 判断是否存在
        /// </summary>
        /// <param name="m">实例</param>
        /// <returns></returns>
        public bool exist(dravaza.sdk.win.Bean.StaffBean m)
        {
            string sql = "select 1 from user_staff where jid='" + parseSQL(m.Jid) + "'";
            // exist returns true only when this value is exactly 1.
            int index = msgDB.Get_Num_By_SQL(sql);
            return index == 1 ? true : false;
        }
         

        /// <summary>
        /// 删除人员
        /// </summary>
        /// <param name="m">实例</param>
        public void delete(dravaza.sdk.win.Bean.StaffBean m)
        {
            string sql = "";
            // jid takes precedence over deptid: a bean with both set deletes only that one person.
            // With both empty, nothing runs.
            if (!string.IsNullOrEmpty(m.Jid))
                sql = "delete from user_staff where jid='" + parseSQL(m.Jid) + "'"; 
            else if (!string.IsNullOrEmpty(m.DeptId))
                sql = "delete from user_staff where deptid='" + parseSQL(m.DeptId) + "'"; 

            else
            {
                return;
            }

            msgDB.ExecSQL(sql);
        }

        /// <summary>
        /// 查询人员
        /// </summary>
        /// <param name="m">实例</param>
        /// <returns></returns>
        public DataTable query( dravaza.sdk.win.Bean.StaffBean m)
        {
            string sql = "select * from user_staff where jid='"+parseSQL(m.Jid)+"'"; 

            // GetData returns a DataSet, and the rows come from its first table.
            DataTable table = msgDB.GetData("t", sql).Tables[0];

            return table;
        }

        public DataTable queryDeptChild(dravaza.sdk.win.Bean.StaffBean m)
        {
            string sql = "select * from user_staff where deptid='" + parseSQL(m.DeptId) + "'";

            DataTable table = msgDB.GetData("t", sql).Tables[0];

            return table;
        }

        private string parseSQL(string value)
        {
            // Doubles single quotes so a value cannot end the SQL literal, so O'Neil becomes
            // O''Neil. A null value becomes an empty string and is stored as ''.
            return value == null ? "" : value.Replace("'", "''");
        }
         
    }
}
