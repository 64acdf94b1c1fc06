/*
 * Reads an optional service name from the command-line arguments, falls back to
 * "QuantumErpService_All" when none is given, and hands a single Service1 built with that name to
 * the Windows service host. Args.GetValue accepts a key either followed by its value as the next
 * argument or joined to it as key=value, matching the key without regard to case.
 */
using System;
using System.ServiceProcess;

namespace QuantumErpServisi
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // When both spellings are present, "--serviceName" wins because it is looked up first.
            string serviceName = Args.GetValue(args, "--serviceName")
                                ?? Args.GetValue(args, "-serviceName");

            if (String.IsNullOrWhiteSpace(serviceName))
                serviceName = "QuantumErpService_All";

            ServiceBase[] servicesToRun =
            {
                new Service1(serviceName)
            };
            // Run blocks until the host stops the service.
            ServiceBase.Run(servicesToRun);
        }

        private static class Args
        {
            internal static string GetValue(string[] args, string key)
            {
                if (args == null || args.Length == 0 || String.IsNullOrWhiteSpace(key))
                    return null;

                for (int i = 0; i < args.Length; i++)
                {
                    string a = args[i] ?? String.Empty;

                    // Exact match takes the next argument as the value, e.g. ["--serviceName", "
                    // Sales "] yields "Sales"; a key in last position yields null.
                    if (String.Equals(a, key, StringComparison.OrdinalIgnoreCase))
                    {
                        if (i + 1 < args.Length)
                        {
                            string v = args[i + 1];
                            return String.IsNullOrWhiteSpace(v) ? null : v.Trim();
                        }

                        return null;
                    }

                    // Joined form, e.g. --serviceName="Sales" yields Sales after trimming spaces
                    // and quotes; the first matching argument returns, so later ones are ignored.
                    if (a.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                    {
                        string v = a.Substring((key + "=").Length);
                        return String.IsNullOrWhiteSpace(v) ? null : v.Trim().Trim('"');
                    }
                }

                return null;
            }
        }
    }
}
