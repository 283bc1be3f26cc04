/*
 * Builds SQL Server connections, commands and typed parameters from process-wide static settings.
 * server, database, user and password must be assigned before GetDbConnection is called, because
 * the connection string is rebuilt from them on each call. GetDbCommand binds SQL text to a
 * connection. AddCmdParameter then sets parameter values. The SqlCommand overload only updates the
 * value of a parameter that already exists. The DbCommand overload replaces the parameter after
 * mapping the generic DbType to a SqlDbType.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Common;

namespace NorlaVo.DataBase
{
    /// <summary>
    /// MrOwl实现的数据库操作自定义类
    /// </summary>
    public class JalroMexDB_SQLserver
    {
        #region 属性

        /// <summary>
        /// 数据库服务器
        /// </summary>
        public static string server = "";

        /// <summary>
        /// 登录数据库名称
        /// </summary>
        public static string database = "";

        /// <summary>
        /// 登录数据库用户名
        /// </summary>
        public static string user = "";

        /// <summary>
        /// 登录数据库用户密码
        /// </summary>
        public static string password = "";
        /// <summary>
        /// mdb数据库的完整路径
        /// </summary>
        public static string mdbFileName = "";

        #endregion 属性

        #region 方法集合

        #region SQL语句操作方法

        /// <summary>
        /// 获取SQLSERVER数据库的数据库连接对象
        /// </summary>
        /// <returns></returns>
        public static DbConnection GetDbConnection()
        {
            // The SqlConnection is returned unopened; the caller opens and disposes it.
            return new SqlConnection(GetSysConnectionString());
        }

        /// <summary>
        /// 获取SQLSERVER数据库的执行SQL语句的命令对象
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="con"></param>
        /// <returns></returns>
        public static DbCommand GetDbCommand(string sql, DbConnection con)
        {
            // If con is not a SqlConnection, the as-cast yields null and the command is built with
            // no connection.
            return new SqlCommand(sql, con as SqlConnection);
        }

        /// <summary>
        /// 获取系统连接字符串
        /// </summary>
        /// <returns></returns>
        public static string GetSysConnectionString()
        {
            // Values are joined exactly as stored; for example server "db1", database "Sales",
            // user "app" and password "pw" give Data Source=db1;Initial Catalog=Sales;User
            // ID=app;Password=pw.
            return "Data Source=" + server + ";Initial Catalog=" + database + ";"
                + "User ID=" + user + ";Password=" + password;
        }

        /// <summary>
        /// 创建SQLSERVER的命令对象的参数
        /// </summary>
        /// <param name="cmd">命令对象</param>
        /// <param name="name">参数名称</param>
        /// <param name="dbType">参数类型</param>
        /// <param name="size">长度，可忽略</param>
        /// <param name="value">参数的值</param>
        public static void AddCmdParameter(SqlCommand cmd, string name,
            SqlDbType dbType, int size, object value)
        {
            // The parameter is added only on first use, so later calls keep the original type and
            // size and change just the value; reusing one command for many executions relies on
            // this.
            if (!cmd.Parameters.Contains(name))
            {
                cmd.Parameters.Add(name, dbType, size);
            }
            cmd.Parameters[name].Value = value;
        }

        /// <summary>
        /// 创建SQLSERVER的命令对象的参数
        /// </summary>
        /// <param name="cmd">命令对象</param>
        /// <param name="name">参数名称</param>
        /// <param name="dbType">参数类型</param>
        /// <param name="size">长度，可忽略</param>
        /// <param name="value">参数的值</param>
        public static void AddCmdParameter(DbCommand cmd, string name,
            DbType dbType, int size, object value)
        {
            // Unlike the SqlCommand overload, an existing parameter is removed and added again, so
            // a new type or size takes effect.
            if (cmd.Parameters.Contains(name))
            {
                cmd.Parameters.RemoveAt(name);
            }
            // For any other kind of DbCommand nothing is added back after the removal.
            if (cmd is SqlCommand)
            {
                SqlCommand sqlCmd = cmd as SqlCommand;
                // size is passed by ref because the mapping can overwrite it; for DbType.Int32 it
                // becomes 4 whatever the caller passed.
                SqlDbType sqlDbType = GetSqlDbType(dbType, ref size);
                sqlCmd.Parameters.Add(name, sqlDbType, size);
                sqlCmd.Parameters[name].Value = value;
            }
        }

        /// <summary>
        /// 获取SQLSERVER字段类型
        /// </summary>
        /// <param name="dbType"></param>
        /// <returns></returns>
        private static SqlDbType GetSqlDbType(DbType dbType, ref int size)
        {
            // BigInt is the fallback, so DbType.Int64 and every other DbType not listed below map
            // to BigInt.
            SqlDbType value = SqlDbType.BigInt;
            switch (dbType)
            {
                case DbType.AnsiString:
                    value = SqlDbType.VarChar;
                    break;
                case DbType.Boolean:
                    value = SqlDbType.Bit;
                    break;
                case DbType.Int32:
                    value = SqlDbType.Int;
                    size = 4;
                    break;
                case DbType.Double:
                    value = SqlDbType.Float;
                    break;
                case DbType.DateTime:
                    value = SqlDbType.DateTime;
                    break;
                case DbType.String:
                    value = SqlDbType.NVarChar;
                    break;
                case DbType.Decimal:
                    value = SqlDbType.Decimal;
                    break;
                case DbType.Guid:
                    value = SqlDbType.UniqueIdentifier;
                    break;
                default:
                    break;
            }
            return value;
        }

        #endregion SQL语句操作方法

        #endregion 方法集合
    }
}
