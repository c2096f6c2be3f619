using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Telreria.Shared.REST
{
    public static class GenericHelper
    {
        /// <summary>
        /// The machine's local settings: a JSON object of string values in LocalDataStore.json in
        /// the working directory. The file is read on every call, so a changed file is seen at once.
        /// </summary>
        public static class LocalDataStore
        {
            /// <summary>
            /// Returns "" for a name that is not set, and for every name when the file is missing.
            /// </summary>
            public static string GetStringValue(string name)
            {
                if (!File.Exists("LocalDataStore.json"))
                    return "";
                var values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText("LocalDataStore.json"));
                if (values == null || !values.TryGetValue(name, out var value) || value == null)
                    return "";
                return value;
            }
        }
    }
}
