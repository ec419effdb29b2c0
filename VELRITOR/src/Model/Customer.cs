/*
 * Holds a customer's name, contact and address details, normalizing telephone numbers and
 * validating the email as they are set. The telephone setters strip dashes and spaces, and
 * read-only properties split each stored number into an area code and a local part with a dash
 * inserted after three digits. The email setter rejects a non-empty value that fails
 * EmailAddressAttribute and leaves the old value in place.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace VELRITOR.Model
{
    public class Customer
    {
        public int Id { get; set; }
        public int TStamp { get; set; }
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string Company { get; set; } = "";

        private string email = "";
        private string homeTelephone = "";
        private string businessTelephone = "";

        public string HomeTelephone
        {
            get { return homeTelephone; }
            set { homeTelephone = cleanUpTelephoneNumber(value); }
        }

        public string BusinessTelephone
        {
            get { return businessTelephone; }
            set { businessTelephone = cleanUpTelephoneNumber(value); }
        }

        private string cleanUpTelephoneNumber(string telephoneNumber)
        {
            // A null number throws NullReferenceException here, so assigning null to either
            // telephone property fails.
            return telephoneNumber.Replace("-", "").Replace(" ", "");
        }
        
        public string Email
        {
            get { return email; }
            set
            {
                // Null or empty skips validation and is stored, so clearing the email is allowed.
                if(!string.IsNullOrEmpty(value))
                {
                    if (!new EmailAddressAttribute().IsValid(value))
                    {
                        throw new ApplicationException("Invalid E-Mail Address.");
                    }
                }
                
                email = value;
            }
        }

        public string Street { get; set; } = "";
        public string City { get; set; } = "";
        public string Postal { get; set; } = "";
        public string Province { get; set; } = "";

        public string CustomerType { get; set; } = "";

        public string HomeTelephoneAreaCode
        {
            get
            {
                return getAreaCode(HomeTelephone);
            }
        }

        public string HomeTelephoneNoAreaCode
        {
            get
            {
                return getTelephoneWithOutAreaCode(HomeTelephone);
            }
        }

        public string BusinessTelephoneAreaCode
        {
            get
            {
                return getAreaCode(BusinessTelephone);
            }
        }

        public string BusinessTelephoneNoAreaCode
        {
            get
            {
                return getTelephoneWithOutAreaCode(BusinessTelephone);
            }
        }


        private string getAreaCode(string Telephone)
        {
            if (string.IsNullOrEmpty(Telephone))
            {
                return string.Empty;
            }

            // With eleven characters the first four form the area code, e.g. 15551234567 gives
            // 1555 and the local part 123-4567.
            if (Telephone.Length == 11)
            {
                return Telephone.Substring(0, 4);
            }

            // Eight to ten characters take three, e.g. 5551234567 gives 555; seven or fewer have
            // no area code.
            if (Telephone.Length > 7)
            {
                return Telephone.Substring(0, 3);
            }

            return string.Empty;
        }

        private string getTelephoneWithOutAreaCode(string Telephone)
        {
            if (string.IsNullOrEmpty(Telephone))
            {
                return string.Empty;
            }

            if (Telephone.Length == 11)
            {
                return Telephone.Substring(4).Insert(3, "-");
            }

            if (Telephone.Length > 7)
            {
                return Telephone.Substring(3).Insert(3, "-");
            }

            // Numbers of seven or fewer characters only get the dash, e.g. 1234567 gives 123-4567;
            // under three characters Insert throws ArgumentOutOfRangeException.
            return Telephone.Insert(3, "-");
        }
    }
}
