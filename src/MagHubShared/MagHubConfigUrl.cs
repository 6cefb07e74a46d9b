using System;
using System.Web;

namespace MagHubShared
{
    /// <summary>
    /// A magneto's config URL, e.g. http://127.0.0.1:5080/?uniqueID=M1&amp;key=K1: the URL without
    /// its query is the hub's end point, the query holds the magneto's credentials.
    /// </summary>
    public class MagHubConfigUrl
    {
        public Uri HubEndPoint { get; }
        public string UniqueID { get; }
        public string SecurityKey { get; }

        public MagHubConfigUrl(string url)
        {
            var uri = new Uri(url);
            var query = HttpUtility.ParseQueryString(uri.Query);
            HubEndPoint = new Uri(uri.GetLeftPart(UriPartial.Path));
            UniqueID = query["uniqueID"];
            SecurityKey = query["key"];
        }
    }
}
