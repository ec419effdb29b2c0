/*
 * Adds an asynchronous insert that returns an item, and an update, to the generic read service.
 */
using System.Threading.Tasks;

namespace VELRITOR.Service
{
    public interface ReadWriteDBService<T> : ReadDBService<T>
    {
        Task<T> AddNew(T Item);
        Task Update(T Item);
    }
}
