using Xunit;

namespace Enterprise.Tests
{
    public class ConsoleProgramTests
    {
        [Fact]
        public void DatabaseAccess_prints_the_rows_of_a_query_as_json()
        {
            Env.mariadb("CREATE TABLE IF NOT EXISTS da_patients (id INT PRIMARY KEY, name VARCHAR(50)); REPLACE INTO da_patients VALUES (1,'Ann Lee'),(2,'Bo Chan');");

            string output = Env.run("DatabaseAccess.exe", "agent-key-1", "true", "SELECT id, name FROM da_patients ORDER BY id");

            Assert.Contains("{\"Table\":[{\"id\":1,\"name\":\"Ann Lee\"},{\"id\":2,\"name\":\"Bo Chan\"}]}", output);
        }
    }
}
