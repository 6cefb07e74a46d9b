using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MagHubShared
{
    public static class ApiUriBuilder
    {
        /// <summary>
        /// {hub}api/magneto/{action}?uniqueID=…&amp;key=…&amp;machineID=…, then each name=value of
        /// query, the values escaped.
        /// </summary>
        public static Uri CreateMagnetoApiUri(Uri hub, string uniqueID, string key, string machineID, string action,
            params (string, object)[] query)
        {
            var credentials = new (string, object)[] { ("uniqueID", uniqueID), ("key", key), ("machineID", machineID) };
            return new Uri(hub, $"api/magneto/{action}?{CreateQuery(credentials.Concat(query))}");
        }

        /// <summary>
        /// name=value pairs joined with '&amp;', the values escaped.
        /// </summary>
        public static string CreateQuery(IEnumerable<(string, object)> parameters)
        {
            return string.Join("&", parameters.Select(p =>
                p.Item1 + "=" + Uri.EscapeDataString(Convert.ToString(p.Item2, CultureInfo.InvariantCulture) ?? "")));
        }
    }
}
