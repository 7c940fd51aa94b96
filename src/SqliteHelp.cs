/*
 * Helpers for the SQLite database sy_bim.db in the module folder: escaping text that is spliced
 * into SQL string literals, and finding or creating the Proj row id for a Revit file name.
 * GetRvtProjId opens a new connection on each call. It selects by name, inserts a row when none
 * exists, runs the same select again, and closes the connection in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Data.SQLite;

namespace PelvaRex
{
    class SqliteHelp
    {
        /// <summary>
        /// 转换关键词中的特殊字符(SQLite语法中 单引号 ' 表示字符串，双引号 " 表示字段名)
        /// </summary>
        /// <param name="keyWord"></param>
        /// <returns></returns>
        public static string SqliteEscape(string keyWord)
        {
            if (keyWord == null)
            {
                return null;
            }
            // Slashes are doubled first, so the slashes added by the later replacements are not
            // doubled again. For example "a'b_c" becomes "a''b/_c".
            keyWord = keyWord.Replace("/", "//");
            keyWord = keyWord.Replace("'", "''");
            keyWord = keyWord.Replace("[", "/[");
            keyWord = keyWord.Replace("]", "/]");
            keyWord = keyWord.Replace("%", "/%");
            keyWord = keyWord.Replace("&", "/&");
            keyWord = keyWord.Replace("_", "/_");
            keyWord = keyWord.Replace("(", "/(");
            keyWord = keyWord.Replace(")", "/)");
            return keyWord;
        }



        //获取rvt id
        public static int GetRvtProjId(string rvtProjName)
        {
            if (string.IsNullOrEmpty(rvtProjName))
            {
                // A null or empty name throws before the database is opened.
                throw new Exception("no revit project name");
            }
            string dbPath = Path.Combine(GlobalSet.ModulePath, "sy_bim.db");
            SQLiteConnection myConn = new SQLiteConnection($"Data Source={dbPath};Version=3;");
            myConn.Open();
            try
            {
                // The escaped form is used in both the select and the insert, so stored names keep
                // the slash prefixes and later lookups still match them.
                rvtProjName = SqliteEscape(rvtProjName);
                string strSql = "select id from Proj where rvt_file_name = '{0}'";
                strSql = string.Format(strSql, rvtProjName);
                SQLiteCommand myCmd = new SQLiteCommand(strSql, myConn);
                object myValue = myCmd.ExecuteScalar();
                if (myValue == null)
                {
                    strSql = "insert into Proj (rvt_file_name) values ('{0}')";
                    strSql = string.Format(strSql, rvtProjName);
                    SQLiteCommand insertCmd = new SQLiteCommand(strSql, myConn);
                    insertCmd.ExecuteNonQuery();
                    // Running the original select again returns the id of the row just inserted.
                    myValue = myCmd.ExecuteScalar();
                }
                if (myValue == null)
                {
                    throw new Exception("获取或创建ID失败");
                }
                return Convert.ToInt32(myValue);
            }
            catch
            {
                // The exception is rethrown unchanged; the block only ensures the finally below
                // runs first.
                throw;
            }
            finally
            {
                // The connection is closed on success and on every exception path.
                myConn.Close();
            }
        }
    }
}
