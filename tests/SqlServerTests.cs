/*
 * Tests the static SQL Server helpers. The static fields server, database, user and password feed
 * the connection string, and the connection built from it takes that string. Commands are bound to
 * the connection given, and AddCmdParameter maps DbType to SqlDbType. Because these fields are
 * static and shared, the assembly attribute in Box.cs runs tests one at a time.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using NorlaVo.DataBase;
using Xunit;

namespace NorlaVo.Tests
{
    public class SqlServerTests
    {
        [Fact]
        public void BuildsConnectionCommandAndParameter()
        {
            JalroMexDB_SQLserver.server = "db1";
            JalroMexDB_SQLserver.database = "Shop";
            JalroMexDB_SQLserver.user = "sa";
            JalroMexDB_SQLserver.password = "pw";
            // The expected order is Data Source, Initial Catalog, User ID, Password, separated by
            // semicolons with no trailing one.
            string connectionString = "Data Source=db1;Initial Catalog=Shop;User ID=sa;Password=pw";
            Assert.Equal(connectionString, JalroMexDB_SQLserver.GetSysConnectionString());
            DbConnection con = JalroMexDB_SQLserver.GetDbConnection();
            Assert.IsType<SqlConnection>(con);
            Assert.Equal(connectionString, con.ConnectionString);

            DbCommand cmd = JalroMexDB_SQLserver.GetDbCommand("SELECT * FROM Orders WHERE Id = @id", con);
            // Size 0 is passed, yet the assert below expects 4, so for Int the stored size does
            // not follow a zero argument.
            JalroMexDB_SQLserver.AddCmdParameter(cmd, "@id", DbType.Int32, 0, 7);
            Assert.Same(con, cmd.Connection);
            Assert.Equal("SELECT * FROM Orders WHERE Id = @id", cmd.CommandText);
            SqlParameter parameter = ((SqlCommand)cmd).Parameters["@id"];
            Assert.Equal(SqlDbType.Int, parameter.SqlDbType);
            Assert.Equal(4, parameter.Size);
            Assert.Equal(7, parameter.Value);
        }

        [Fact]
        public void ExistingParameterGetsNewValueOrIsRecreated()
        {
            SqlCommand cmd = new SqlCommand();
            JalroMexDB_SQLserver.AddCmdParameter(cmd, "@name", SqlDbType.VarChar, 20, "a");
            // Same name again with the SqlDbType overload: the asserts show only the value
            // changes, to 5, while the count stays 1 and VarChar with size 20 is kept.
            JalroMexDB_SQLserver.AddCmdParameter(cmd, "@name", SqlDbType.Int, 4, 5);
            Assert.Equal(1, cmd.Parameters.Count);
            Assert.Equal(SqlDbType.VarChar, cmd.Parameters["@name"].SqlDbType);
            Assert.Equal(20, cmd.Parameters["@name"].Size);
            Assert.Equal(5, cmd.Parameters["@name"].Value);

            // The cast picks the DbType overload, which per the asserts replaces the parameter:
            // the type becomes Bit and the count stays 1.
            JalroMexDB_SQLserver.AddCmdParameter((DbCommand)cmd, "@name", DbType.Boolean, 1, true);
            Assert.Equal(1, cmd.Parameters.Count);
            Assert.Equal(SqlDbType.Bit, cmd.Parameters["@name"].SqlDbType);
            Assert.Equal(true, cmd.Parameters["@name"].Value);
        }

        [Fact]
        public void DbTypesMapToSqlDbTypes()
        {
            // Paired by index with expected below, so both arrays need the same length.
            DbType[] dbTypes = { DbType.AnsiString, DbType.Boolean, DbType.Int32, DbType.Double, DbType.DateTime,
                DbType.String, DbType.Decimal, DbType.Guid, DbType.Int64 };
            SqlDbType[] expected = { SqlDbType.VarChar, SqlDbType.Bit, SqlDbType.Int, SqlDbType.Float, SqlDbType.DateTime,
                SqlDbType.NVarChar, SqlDbType.Decimal, SqlDbType.UniqueIdentifier, SqlDbType.BigInt };
            SqlCommand cmd = new SqlCommand();
            for (int i = 0; i < dbTypes.Length; i++)
            {
                // Size 50 and a null value are used for every type, since only the type mapping is
                // checked.
                JalroMexDB_SQLserver.AddCmdParameter(cmd, "@p" + i, dbTypes[i], 50, null);
                Assert.Equal(expected[i], cmd.Parameters["@p" + i].SqlDbType);
            }
        }
    }
}
