/*
 * Static values read across the program: the version numbers and the version string that
 * RESTClient adds to each request, self-host values, account-type names and the central host
 * address.
 */
using System;

namespace Telreria
{
    public class Consts
    {


        public static int BaseMajorVersion { get => 2; }
        public static int BaseMinorVersion { get => 87; }
        public static string BaseVersionString { get { return BaseMajorVersion.ToString() + "." + BaseMinorVersion.ToString(); } }

        /// <summary>
        /// This is a getter, so every read returns a new Guid.
        /// </summary>
        public static Guid SelfHostGuid { get { return Guid.NewGuid(); } }
        public static string SelfHostedName { get { return "TestClient"; } }
        public static bool SelfHosted { get { return false; } }

        /// <summary>
        /// With 2 and 87 this gives "2.87x64" in a 64-bit process and "2.87x86" otherwise.
        /// </summary>
        public static string Version { get { return Consts.BaseVersionString + (Environment.Is64BitProcess ? "x64" : "x86");} }

        

        public class AccountType
        {
            public static readonly string LocalMachine = "LocalMachine";
            public static readonly string Domain = "Domain";
            public static readonly string AzureAD = "AzureAD";
        }

        public static string CentralHostAddress = "https://ch001.centralhost.example/";
        public static DateTime SelfHostExpire = DateTime.MaxValue;

    }
}
