using TelveLia.Core.Data;
using System.Data.Common;


namespace TelveLia.Driver.Pg;


/// <summary>
/// Reader class for PostgreSQL driver, inherits from CaltatraAbstractDbDataReader.
/// </summary>
public class CaltatraPgDbReader : CaltatraAbstractDbDataReader
{
    /// <summary>
    /// Indicates if the reader should force dispose of resources when closed.
    /// </summary>
    public bool ForceDispose;


    /// <summary>
    ///  Constructor for CaltatraPgDbReader class.
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="layer"></param>
    /// <param name="reader"></param>
    /// <param name="command"></param>
    /// <param name="forceDispose"></param>
    public CaltatraPgDbReader(CaltatraConnection connection, 
        CaltatraAbstractDbLayer layer, 
        DbDataReader reader, 
        DbCommand command, 
        bool forceDispose = true) : 
        base(connection, layer, reader, command)
    {
        // Stored for the base reader's close logic; the constructor defaults it to true, so
        // callers must pass false explicitly to keep the underlying command and reader alive after
        // closing.
        ForceDispose = forceDispose;
    }


} // class
