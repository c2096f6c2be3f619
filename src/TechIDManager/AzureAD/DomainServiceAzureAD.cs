using System;

namespace TechIDManager.AzureAD
{
    public class DomainServiceAzureAD
    {
        /// <summary>
        /// The level is only a prefix; every level is written to the console, as RESTClient.Log does.
        /// </summary>
        public static void Log(int level, string message)
        {
            Console.WriteLine(level.ToString() + " : " + message);
        }
    }
}
