// Does what the host does with this plug-in: gets the drivers from the factory, asks each whether
// it can open the source given as the first argument, opens it and lists its layers.
using TelveLia.Core.Data;
using TelveLia.Driver.Pg;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: TelveLia.Driver.Pg.Example <driver prefix><Npgsql connection string>");
    return 2;
}

ICaltatraDriverFactory factory = new CaltatraPgDriverFactory();
try
{
    foreach (ICaltatraDriver driver in factory.CreateDrivers() ?? [])
    {
        if (!await driver.CanOpenAsync(args[0]))
        {
            continue;
        }

        ICaltatraDataSource dataSource = await driver.OpenDataSourceAsync(args[0], update: false);
        await foreach (ICaltatraLayer layer in dataSource.GetLayerAsync())
        {
            Console.WriteLine(layer.Name);
        }
        return 0;
    }

    Console.Error.WriteLine("no driver can open the source");
    return 1;
}
catch (Exception ex)
{
    Console.Error.WriteLine($"{ex.GetType().Name}: {ex.Message}");
    return 1;
}
