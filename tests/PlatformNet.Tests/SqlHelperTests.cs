using PlatformNet.Conn.Sql;
using Xunit;

namespace PlatformNet.Tests
{
    public class SqlHelperTests
    {
        /// <summary>
        /// What Logger writes while the action runs.
        /// </summary>
        private static string LoggedBy(System.Action action)
        {
            // Only text written after this point is returned, so earlier output from other tests
            // is left out.
            int start = TestSupport.ConsoleText().Length;
            action();
            return TestSupport.ConsoleText().Substring(start);
        }

        [Fact]
        public void ConnectsAndCloses()
        {
            SqlHelper sql = new SqlHelper();
            Assert.DoesNotContain("[ERROR]", LoggedBy(() => sql.Connnect("Server=127.0.0.1,1433;User Id=sa;Password=stand-in;Connect Timeout=10")));
            sql.CLose();
        }

        [Fact]
        public void BadServerIsLoggedNotThrown()
        {
            SqlHelper sql = new SqlHelper();
            Assert.Contains("[ERROR]", LoggedBy(() => sql.Connnect("Server=127.0.0.1,1;User Id=sa;Password=stand-in;Connect Timeout=3")));
        }
    }
}
