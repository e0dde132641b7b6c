/*
 * Holds the service's version string and an API version string as constants.
 */
using System;

namespace SampleServiceNamespace
{
    public static class ProductInfo
    {
        public const string Version = "1.1.0";
        public const string VersionApi = "3.3.9";
    }
}
