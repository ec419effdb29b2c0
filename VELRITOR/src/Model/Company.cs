/*
 * Holds company address and licensing details and decides whether the company is supported.
 * isSupported is recomputed on every read. A fixed sample company name with either of two fixed
 * serial numbers always counts as supported. Otherwise support must not have ended and the last
 * communication must be under seven days old. Both dates are write-only and start at
 * DateTime.MinValue, so dates left unset yield unsupported.
 */
using System;

namespace VELRITOR.Model
{
    public class Company
    {
        public string Street { get; set; } = "";
        public string City { get; set; } = "";
        public string Postal { get; set; } = "";
        public string Country { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public string SerialNumber { get; set; } = "";

        public DateTime LastCommunication { set { lastCommunication = value; } }
        public DateTime SupportEndDate { set { supportEndDate = value; } }

        public bool isSupported { get { return checkSupported(); } }

        private DateTime supportEndDate = DateTime.MinValue;
        private DateTime lastCommunication = DateTime.MinValue;

        private bool checkSupported()
        {
            if(isSampleCompany())
            {
                return true;
            }

            try
            {
                // Example: an end date of tomorrow and a last contact six days ago give Days 6 and
                // true; seven full days give 7 and false.
                if (supportHasNotExpired() && (DaysSinceLastCommunication() < 7))
                {
                    return true;
                }

                return false;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private bool supportHasNotExpired()
        {
            return Convert.ToDateTime(supportEndDate) >= DateTime.Now;
        }

        private int DaysSinceLastCommunication()
        {
            return (DateTime.Now - lastCommunication).Days;
        }

        private bool isSampleCompany()
        {
            return CompanyName.ToLower().Equals("dallanor sample company") &&
            (SerialNumber.Equals("686.31-578-947-36:9929093H5381148") || SerialNumber.Equals("717.10-526-315-78:1035453H5570148"));
        }
    }
}
