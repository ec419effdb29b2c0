/*
 * Declares generic asynchronous reads: one item by id, the newest items up to a count, and text
 * search defaulting to ten results.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VELRITOR.Service
{
    public interface ReadDBService<T>
    {
        Task<T> GetById(int id);
        Task<IEnumerable<T>> GetNewest(int count);
        Task<IEnumerable<T>> Search(string searchString, int count = 10);
    }
}
