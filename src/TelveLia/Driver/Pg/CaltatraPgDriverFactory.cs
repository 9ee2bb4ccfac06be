using TelveLia.Core.Data;



namespace TelveLia.Driver.Pg;









/// <summary>
/// Factory class for creating PostgreSQL drivers.
/// </summary>
public class CaltatraPgDriverFactory : ICaltatraDriverFactory
{


    /// <summary>
    /// Creates new instances of the PostgreSQL drivers.
    /// </summary>
    /// <returns></returns>
    public ICaltatraDriver[]? CreateDrivers()
    {
        // Each call returns a new one-element array holding a fresh driver, so no driver instance
        // is shared between callers.
        return [new CaltatraPgDriver()];
    }


}
