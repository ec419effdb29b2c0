/*
 * Declares an asynchronous fetch of the company record, whose support status Company computes.
 */
using System.Threading.Tasks;
using VELRITOR.Model;

namespace VELRITOR.Service
{
    public interface ICompanyDBService
    {
        Task<Company> GetCompanyInfo();
    }
}
