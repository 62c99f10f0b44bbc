using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

using DalbeTia.Encryption;

namespace DalbeTia.Licensing
{
    // The ID of the server machine, taken from its hardware as .NET reports it.
    public static class FingerPrint
    {
        public static string Value()
        {
            return HashFunctions.CompressHash(HashFunctions.GetShaHash(RawValue()));
        }

        // The processor count and the physical addresses of the network interfaces, in a fixed order.
        public static string RawValue()
        {
            List<string> addresses = new List<string>();
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                string address = networkInterface.GetPhysicalAddress().ToString();
                if (address != string.Empty)
                {
                    addresses.Add(address);
                }
            }

            addresses.Sort(StringComparer.Ordinal);
            return "CPU=" + Environment.ProcessorCount + ";MAC=" + string.Join(",", addresses);
        }
    }
}
