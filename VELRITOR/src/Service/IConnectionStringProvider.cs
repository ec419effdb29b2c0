/*
 * Declares a source for the database connection string, returned synchronously as text.
 */
namespace VELRITOR.Service
{
    public interface IConnectionStringProvider
    {
        string GetConnectionString();
    }
}
