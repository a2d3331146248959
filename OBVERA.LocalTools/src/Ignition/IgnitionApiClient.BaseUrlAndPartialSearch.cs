using System;
using System.Collections.Generic;

namespace OBVERA.LocalTools.Ignition
{
    public partial class IgnitionApiClient
    {
        /// <summary>
        /// The Ignition site root, ending in '/'. Pages for people, such as a CDLC's page, are built on
        /// it; the API itself is the named HttpClient's base address.
        /// </summary>
        internal static string BaseUrl { get; set; } = IgnitionSite.At("https://ignition4.example/");

        private sealed partial class PartialSearchException
        {
            /// <param name="soFar">The matches from the pages fetched before the failure.</param>
            /// <param name="inner">The transport or HTTP failure that stopped the walk.</param>
            public PartialSearchException(List<IgnitionCDLC> soFar, Exception inner)
                : base("The search stopped part way: " + inner.Message, inner)
            {
                SoFar = soFar;
            }
        }
    }
}
