/*
 * Checks Customer and Vehicle objects against fixed rules, plus optional rules switched on by
 * database flags, and throws ApplicationException with a message at the first failed check. The
 * constructor loads every miscdict row whose key starts with enf into a policy map once, blocking
 * on the reader task, so flag changes made later in the database are not seen by an existing
 * instance. Each policy helper treats a missing key or a false value as not enforced. Vehicle
 * validation also asks the passed customer service whether the owner still exists.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using VELRITOR.Model;

namespace VELRITOR.Infrastructure.Validators
{
    public class ModelValidator : IModelValidator
    {
        private Service.IDBService service;
        /// <summary>
        /// Maps a policy key to its enforced flag and is filled only by buildPolicyDictionary;
        /// lookups use the exact keys enf_ymm, enf_email and enf_cType, compared case-sensitively
        /// by the default comparer.
        /// </summary>
        private Dictionary<string, bool> policies;

        public ModelValidator(Service.IDBService Service)
        {
            service = Service;
            buildPolicyDictionary();
        }

        private void buildPolicyDictionary()
        {
            policies = new Dictionary<string, bool>();

            using (SqlCommand cmdFetchPolicies = new SqlCommand("SELECT [key], [keyvalue] FROM miscdict WHERE [key] like 'enf%'"))
            {
                using (var dataReader = service.GetReader(cmdFetchPolicies).Result)
                {
                    while (dataReader.Read())
                    {
                        // Dictionary.Add throws ArgumentException on a repeated key, and
                        // Convert.ToBoolean throws if the value cannot be converted to a boolean,
                        // so either case aborts construction.
                        policies.Add(dataReader[0].ToString(), Convert.ToBoolean(dataReader[1]));
                    }
                }
            }
        }

        public void Validate(Customer customer)
        {
            if (customer == null) { throw new ApplicationException("Customer can not be null."); }

            // Fixed rule: at least one of company, first name or last name must be non-empty, and
            // it is checked before the policy-driven email and type rules.
            if (string.IsNullOrEmpty(customer.Company) &&
                string.IsNullOrEmpty(customer.FirstName) &&
                string.IsNullOrEmpty(customer.LastName))
            {
                throw new ApplicationException("Customer must have a company, first, or last name.");
            }

            if (!customerMeetsRequiredEmailPolicy(customer))
            {
                throw new ApplicationException("Customer must have an E-Mail address.");
            }

            if (!customerMeetsRequiredTypePolicy(customer))
            {
                throw new ApplicationException("Customer must have a type.");
            }
        }

        public void Validate(Vehicle vehicle, Service.ReadDBService<Customer> svcCustomer)
        {
            if (vehicle == null) { throw new ApplicationException("Vehicle can not be null."); }

            if (vehicle.Owner == null) { throw new ApplicationException("Missing Customer."); }

            if (!vehicleMeetsYearMakeModelEnforcementPolicy(vehicle)) { throw new ApplicationException("Vehicle must have a year, make, and model."); }

            // Runs last and blocks on the lookup; a null result for the owner's Id means the owner
            // record is missing.
            if (svcCustomer.GetById(vehicle.Owner.Id).Result == null) { throw new ApplicationException("Missing Customer."); }
        }

        private bool vehicleMeetsYearMakeModelEnforcementPolicy(Vehicle vehicle)
        {
            bool enforce;

            if (policies.TryGetValue("enf_ymm", out enforce))
            {
                if (!enforce)
                    return true;
                else
                    return vehicle.Year != 0 && !string.IsNullOrEmpty(vehicle.Make) && !string.IsNullOrEmpty(vehicle.Model);
            }
            return true;
        }

        private bool customerMeetsRequiredEmailPolicy(Customer customer)
        {
            bool enforce;

            if (policies.TryGetValue("enf_email", out enforce))
            {
                if (!enforce)
                    return true;
                else
                    return !string.IsNullOrEmpty(customer.Email);
            }
            return true;
        }

        private bool customerMeetsRequiredTypePolicy(Customer customer)
        {
            bool enforce;

            if (policies.TryGetValue("enf_cType", out enforce))
            {
                if (!enforce)
                    return true;
                else
                    return !string.IsNullOrEmpty(customer.CustomerType);
            }
            return true;
        }
    }
}
