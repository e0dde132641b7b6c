/*
 * Starts a WCF host for SampleService at the address from the first argument, or the default
 * address. It then prints the versions and blocks the main thread forever so the host keeps
 * serving.
 */
using System;
using System.ServiceModel;
using System.Threading;

namespace SampleServiceNamespace
{
    /// <summary>
    /// Hosts SampleService over basic HTTP: SampleService.exe [address], from the folder that holds webservice.ini.
    /// </summary>
    public static class Program
    {
        public const string DefaultAddress = "http://localhost:8080/SampleService";

        public static void Main(string[] args)
        {
            // Only the first argument is read; any others are ignored.
            string address = args.Length > 0 ? args[0] : DefaultAddress;
            StartHost(address);
            Console.WriteLine($"SampleService {ProductInfo.Version}, API {ProductInfo.VersionApi}, listening at {address}");
            // The process stays alive only while this sleep blocks; the host is never closed.
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost StartHost(string address)
        {
            var host = new ServiceHost(typeof(SampleService), new Uri(address));
            // The empty relative address puts the endpoint at the base address itself.
            host.AddServiceEndpoint(typeof(ISampleService), new BasicHttpBinding(), "");
            host.Open();
            return host;
        }
    }
}
