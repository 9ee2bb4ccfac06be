/*
 * Runs a migration pass against a Pg data source. Each of two stored strings is formatted into a
 * query template, and every row it returns yields a name and a text. The text gets two
 * replacements, then both values are formatted into a second statement that runs through the data
 * source. Any exception ends the pass and shows up only as a false result.
 */
using System.Threading.Tasks;
using TelveLia.Core;
using TelveLia.Core.Utility;
using Queries;

namespace TelveLia.Driver.Pg
{
    public class CaltatraPgMigration
    {
        private readonly CaltatraPgDataSource dataSource;
        public CaltatraPgMigration(CaltatraPgDataSource dataSource)
        {
            this.dataSource = dataSource;
        }
        public async Task<bool> Migrate()
        {
            return await CheckMigrationExecution().ConfigureAwait(false);
        }
        private async Task<bool> CheckMigrationExecution()
        {
            try
            {
                string[] commands = new string[]
                {
                    StringTable.GetString156(),
                    StringTable.GetString157(),
                };
                // One connection serves all lookups, and each generated statement goes back
                // through the data source while that reader is still open.
                await using (var connection = await dataSource.GetConnectionAsync().ConfigureAwait(false))
                {
                    using (var command = connection.CreateCommand())
                    {
                        foreach (var c in commands)
                        {
                            string cmd = string.Format(StringTable.GetString158(), c);
                            command.CommandText = cmd;
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string file = DbConvert.ToString(reader[StringTable.GetString159()]);
                                    string? txt = DbConvert.ToString(reader[StringTable.GetString160()]);
                                    // The replacements run in order, so the second one sees the
                                    // output of the first.
                                    txt = txt.Replace(StringTable.GetString161(), StringTable.GetString162());
                                    txt = txt.Replace(StringTable.GetString163(), StringTable.GetString164());
                                    cmd = string.Format(StringTable.GetString97(), file, txt);
                                    await dataSource.ExecuteNonQueryAsync(cmd).ConfigureAwait(false);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Statements already executed before the failure are not undone here.
                return false;
            }
            return true;
        }
    }
}
