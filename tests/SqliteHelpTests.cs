/*
 * Tests SqliteHelp.GetRvtProjId, which maps a project file name to an integer id: new names get
 * positive, distinct ids, a repeated name gets its earlier id, and a name with a single quote
 * works and stays stable.
 */
using System;
using Xunit;

namespace PelvaRex.Tests
{
    public class SqliteHelpTests
    {
        [Fact]
        public void GetRvtProjId_GivesANewNameANewId()
        {
            // Guid-based names keep each run from reusing a name stored earlier.
            int first = SqliteHelp.GetRvtProjId(Guid.NewGuid().ToString("N") + ".rvt");
            int second = SqliteHelp.GetRvtProjId(Guid.NewGuid().ToString("N") + ".rvt");

            Assert.True(first > 0);
            Assert.NotEqual(first, second);
        }

        [Fact]
        public void GetRvtProjId_GivesTheSameNameTheSameId()
        {
            string name = Guid.NewGuid().ToString("N") + ".rvt";

            Assert.Equal(SqliteHelp.GetRvtProjId(name), SqliteHelp.GetRvtProjId(name));
        }

        [Fact]
        public void GetRvtProjId_TakesANameWithAQuote()
        {
            string name = "O'Neil " + Guid.NewGuid().ToString("N") + ".rvt";

            int id = SqliteHelp.GetRvtProjId(name);

            Assert.Equal(id, SqliteHelp.GetRvtProjId(name));
        }
    }
}
