using System;
using System.IO;
using DalbeTia.Licensing;

namespace Example
{
    // What a caller of VelocityLicenseManager does:
    //   Example.exe                       this machine's server ID and its licenses
    //   Example.exe register FILE         registers the license key in FILE
    //   Example.exe deactivate COMPONENT  deactivates that component's license and prints its deactivation key
    internal static class Program
    {
        private static void Main(string[] args)
        {
            using (VelocityLicenseManager manager = new VelocityLicenseManager())
            {
                if (args.Length == 2 && args[0] == "register")
                {
                    Console.WriteLine(manager.RegisterLicense(File.ReadAllText(args[1])));
                    if (!string.IsNullOrEmpty(manager.WarningMessage))
                    {
                        Console.WriteLine(manager.WarningMessage);
                    }
                }
                else if (args.Length == 2 && args[0] == "deactivate")
                {
                    Console.WriteLine("Deactivation key: " + manager.DeactivateLicense(args[1]));
                }
                else
                {
                    Console.WriteLine("Server ID: " + manager.GetUniqueServerId());
                    foreach (License license in manager.GetLicenses(true))
                    {
                        Console.WriteLine(license.GetComponent() + " | " + license.GetName() + " | expires " + license.GetExpirationDate().ToString("MM/dd/yyyy")
                            + (license.IsDeactivated() ? " | deactivated, key " + license.GetDeactivationKey() : string.Empty));
                    }
                }
            }
        }
    }
}
