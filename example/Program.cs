/*
 * Prints the serial, product ID and numeric license status that LicenseChecker reads, and turns
 * the status code into a short text.
 */
using System;
using TBAuth;

namespace Example
{
    internal static class Program
    {
        private static void Main()
        {
            int status = LicenseChecker.GetLicenseStatus();
            string meaning;
            switch (status)
            {
                case 0: meaning = "not activated or not installed"; break;
                case 1: meaning = "activated"; break;
                case 2: meaning = "activation removed and not reinstalled"; break;
                case 4: meaning = "activation invalid"; break;
                // Any code without its own case, such as 3, prints as unknown.
                default: meaning = "unknown"; break;
            }
            Console.WriteLine("Serial: " + LicenseChecker.GetSerial());
            Console.WriteLine("Product ID: " + LicenseChecker.GetProductID());
            Console.WriteLine("Status: " + status + " (" + meaning + ")");
        }
    }
}
