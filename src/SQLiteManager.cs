/*
 * Keeps a small SQLite cache beside the executable that maps each file path to an MD5 string and a
 * format string. The constructor opens the connection and creates the filerecord table if it is
 * missing, so the public methods can assume the table exists. Callers look up a path with
 * QueryFileMD5AndFormat or QueryFileOutFormat and record results with UpdateFileMD5, which picks
 * update or insert from that same lookup. removeTable empties the cache after two confirmations
 * but keeps the table.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Windows.Forms;

namespace SplitToHDDDS
{
    class SQLiteManager
    {
        /// <summary>
        /// Base name of the database file; the executable's folder is put in front and ".sqlite"
        /// after it.
        /// </summary>
        private readonly string m_dbName = "SplitToHDDDS";
        /// <summary>
        /// One connection shared by every query; the query and update methods reopen it whenever
        /// its state is not Open.
        /// </summary>
        private SQLiteConnection m_dbConnection;
        
        //create a new database with a default file name in the same folder as the main executable     
        private void createNewDatabase()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory;
            string fileName = path + m_dbName + ".sqlite";
          
            SQLiteConnection.CreateFile(fileName);           
        }

        /// <summary>
        /// Only two Yes answers in a row lead to deletion; any No leaves the cache untouched.
        /// </summary>
        public void removeTable()
        {
            DialogResult dialogResult2;
            DialogResult dialogResult;
            dialogResult = MessageBox.Show(Form1.Instance, "确定删除SQLite缓存文件吗？它可以避免重复处理以前处理过的贴图。" , "Warning", MessageBoxButtons.YesNo);
            if ( dialogResult == DialogResult.Yes)
            {
                dialogResult2 = MessageBox.Show(Form1.Instance, "再次确认删除SQLite缓存文件？", "Warning", MessageBoxButtons.YesNo);
                if ( dialogResult2 == DialogResult.Yes)
                {
                    // Rows are deleted rather than the table dropped, so the schema that
                    // UpdateFileMD5 and the queries rely on stays in place.
                    if (tabbleIsExist("filerecord"))
                    {
                        string sql = "delete from filerecord;";
                        SQLiteCommand command = new SQLiteCommand(sql, m_dbConnection);
                        command.ExecuteNonQuery();
                    }
                }
            }           
        }

        /// <summary>
        /// check table is exist or not
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public bool tabbleIsExist(string tableName)
        {
            bool result = false;
            // sqlite_master has one row per schema object, so a row with type 'table' and this
            // name means the table exists; the name is bound as a parameter.
            string sql = "select * from sqlite_master where [type]='table' and [name]=@name"; 
            SQLiteCommand command = new SQLiteCommand(sql, m_dbConnection);
            command.Parameters.AddWithValue("@name", tableName);
            DataSet ds = new DataSet();
            new SQLiteDataAdapter(command).Fill(ds);
            
            // Fill adds a result table even when no rows match, so Tables[0] exists and the row
            // count alone decides the answer.
            if (ds.Tables[0].Rows.Count > 0)
            {
                result = true;
            }
            return result;
        }

        private void connectToDatabase()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory;
            string fileName = path + m_dbName + ".sqlite";
            string conStr = "Data Source=" + fileName + ";Version=3;";
            m_dbConnection = new SQLiteConnection(conStr);
            m_dbConnection.Open();
        }

        //create a table
        private void createTable()
        {
            // filepath is the primary key, so each path has at most one row; SQLite does not
            // enforce the declared lengths.
            string sql = "create table filerecord (filepath varchar(260) primary key, md5 char(32), format varchar(10))" ;
            if (!tabbleIsExist("filerecord"))
            {           
                 SQLiteCommand command = new SQLiteCommand(sql, m_dbConnection);
                 command.ExecuteNonQuery();
            }
        }

        public SQLiteManager()
        {
            // Order matters: createTable queries through m_dbConnection, which must already be
            // open.
            connectToDatabase();
            createTable();
        }

        public void UpdateFileMD5(string strFilePath, string strMD5, string strFormat)
        {
            string strMd5;
            string strFormatOld;
            if (m_dbConnection.State != ConnectionState.Open) 
            {
                m_dbConnection.Open();
            }
            // An empty MD5 from the lookup is taken to mean no row exists, so a row is inserted;
            // otherwise the stored md5 and format are overwritten. A first call for a path
            // inserts, and a later call updates that same row.
            QueryFileMD5AndFormat(strFilePath, out strMd5, out strFormatOld);
            if (!strMd5.Equals(""))
            {
                string sql = "update filerecord set md5=@md5, format=@format where filepath=@filepath";
                SQLiteCommand command = new SQLiteCommand(sql, m_dbConnection);
                command.Parameters.AddWithValue("@md5", strMD5);
                command.Parameters.AddWithValue("@format", strFormat);
                command.Parameters.AddWithValue("@filepath", strFilePath);
                command.ExecuteNonQuery();
            }
            else
            {
                string sql = "insert into filerecord(filepath,md5,format) values(@filepath,@md5,@format)";
                SQLiteCommand command = new SQLiteCommand(sql, m_dbConnection);
                command.Parameters.AddWithValue("@filepath", strFilePath);
                command.Parameters.AddWithValue("@md5", strMD5);
                command.Parameters.AddWithValue("@format", strFormat);
                command.ExecuteNonQuery();
            }
        }

        public void QueryFileMD5AndFormat(string strFilePath, out string strMd5, out string strFormat)
        {
            if (m_dbConnection.State != ConnectionState.Open) 
            {
                m_dbConnection.Open();
            }
            string queryString = @"select * from filerecord where filepath=@filepath";
            SQLiteCommand command = new SQLiteCommand(queryString, m_dbConnection);
            command.Parameters.AddWithValue("@filepath", strFilePath);
			SQLiteDataReader dr = command.ExecuteReader();
			if (dr.Read())
			{
				// ToString turns a NULL column into an empty string, so a stored NULL reads like a
				// missing row.
				strMd5 = dr["md5"].ToString();
                strFormat = dr["format"].ToString();
			}
            else
            {
                strMd5 = "";
                strFormat = "";
            }
            dr.Close();
        }

        public string QueryFileOutFormat(string strFilePath)
        {
            // Stays null when no row matches, unlike QueryFileMD5AndFormat, which gives empty
            // strings.
            string strFormat = null;
            if (m_dbConnection.State != ConnectionState.Open) 
            {
                m_dbConnection.Open();
            }
            string queryString = @"select * from filerecord where filepath=@filepath";
            SQLiteCommand command = new SQLiteCommand(queryString, m_dbConnection);
            command.Parameters.AddWithValue("@filepath", strFilePath);
            SQLiteDataReader dr = command.ExecuteReader();
            if (dr.Read())
			{
				strFormat = dr["format"].ToString();
            }
            dr.Close();
            return strFormat;
        }
    }
}
