/*
 * Tests for the PostgreSQL driver. They check that the factory hands out one new CaltatraPgDriver
 * per call, that savepoints on a live server keep and drop rows as expected, and that ConvertAll
 * shortens long table and index names to a 24- or 22-character prefix plus five digits.
 */
using Npgsql;
using TelveLia.Core.Data;
using Xunit;
using static TelveLia.Driver.Pg.CaltatraPgConverter;

namespace TelveLia.Driver.Pg.Tests;

public class DriverFactoryTests
{
    [Fact]
    public void CreateDrivers_GivesOnePgDriver_NewOnEachCall()
    {
        ICaltatraDriverFactory factory = new CaltatraPgDriverFactory();

        // Assert.Single checks that there is exactly one driver and returns it for the later type
        // and identity checks.
        ICaltatraDriver first = Assert.Single(factory.CreateDrivers()!);
        ICaltatraDriver second = Assert.Single(factory.CreateDrivers()!);

        Assert.IsType<CaltatraPgDriver>(first);
        Assert.NotSame(first, second);
    }
}

/// <summary>
/// Runs on the PostgreSQL server named by the TELVELIA_PG_TEST_CONNECTION environment variable.
/// </summary>
public class ConnectionSavePointTests
{
    [Fact]
    public void RollbackToSavePoint_DropsWhatCameAfterIt_KeepsWhatCameBefore()
    {
        string connectionString = Environment.GetEnvironmentVariable("TELVELIA_PG_TEST_CONNECTION")
            ?? throw new InvalidOperationException("TELVELIA_PG_TEST_CONNECTION is not set");
        using var npgsql = new NpgsqlConnection(connectionString);
        npgsql.Open();
        using NpgsqlTransaction transaction = npgsql.BeginTransaction();
        // The open transaction goes into the connection because savepoints need one; see the test
        // below.
        var connection = new CaltatraPgConnection(npgsql, transaction);
        // A temp table lasts only for this session, and nothing is committed, so no rows outlive
        // the test.
        Execute(connection, "CREATE TEMP TABLE savepoint_rows (id int)");

        Execute(connection, "INSERT INTO savepoint_rows VALUES (@id)", 1);
        connection.SetSavePoint("before_second");
        Execute(connection, "INSERT INTO savepoint_rows VALUES (@id)", 2);
        // Row 1 was added before the savepoint and row 2 after it, so only {1} should remain.
        connection.RollbackToSavePoint("before_second");

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT array_agg(id) FROM savepoint_rows";
        Assert.Equal(new[] { 1 }, (int[])command.ExecuteScalar()!);
    }

    [Fact]
    public void SetSavePoint_WithoutTransaction_Fails()
    {
        var connection = new CaltatraPgConnection(new NpgsqlConnection());

        // With no transaction given, the connection is expected to throw this exception.
        Assert.Throws<NullReferenceException>(() => connection.SetSavePoint("before_second"));
    }

    private static void Execute(CaltatraConnection connection, string sql, int? id = null)
    {
        // The cast gives access to AddWithValue, whose "id" binds the @id placeholder.
        using var command = (NpgsqlCommand)connection.CreateCommand();
        command.CommandText = sql;
        if (id.HasValue)
        {
            command.Parameters.AddWithValue("id", id.Value);
        }
        command.ExecuteNonQuery();
    }
}

public class NameConverterTests
{
    [Fact]
    public void ConvertAll_KeepsNamesWithinThirtyCharacters()
    {
        string thirty = new('a', 30);

        Assert.Equal("roads", ConvertAll("roads", ConvertType.Table));
        // Exactly 30 characters is the boundary and still passes unchanged.
        Assert.Equal(thirty, ConvertAll(thirty, ConvertType.Table));
    }

    [Fact]
    public void ConvertAll_CutsLongTableName_ToFirst24CharactersAndFiveDigits()
    {
        const string name = "administrative_boundaries_of_districts";

        string result = ConvertAll(name, ConvertType.Table);

        Assert.StartsWith(name[..24], result);
        Assert.Matches(@"\d{5}$", result);
        // Taking 24 characters plus five digits gives 29, and the result may not go past 30.
        Assert.InRange(result.Length, 29, 30);
    }

    [Theory]
    [InlineData("administrative_boundaries_index_cu", "cu")]
    [InlineData("administrative_boundaries_index_zz", "cw")]
    public void ConvertAll_LongIndexName_EndsInItsKnownSuffixOrCw(string name, string suffix)
    {
        string result = ConvertAll(name, ConvertType.Index);

        // Here 22 characters, five digits and a two-letter suffix make 29; "cu" stays, while "zz"
        // becomes "cw".
        Assert.StartsWith(name[..22], result);
        Assert.Matches(@"\d{5}" + suffix + "$", result);
        Assert.InRange(result.Length, 29, 30);
    }
}
