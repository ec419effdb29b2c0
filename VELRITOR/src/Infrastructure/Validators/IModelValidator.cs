/*
 * Declares validation for customers, and for vehicles checked against a customer read service.
 */
using VELRITOR.Model;

namespace VELRITOR.Infrastructure.Validators
{
    public interface IModelValidator
    {
        void Validate(Customer customer);
        void Validate(Vehicle vehicle, Service.ReadDBService<Model.Customer> svcCustomer);
    }
}
