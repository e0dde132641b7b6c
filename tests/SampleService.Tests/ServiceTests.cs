/*
 * Hosts the service over HTTP on a local port and calls it through a WCF client channel, then
 * calls GetCommonName on a service object directly.
 */
using System.ServiceModel;
using System.Threading;
using SampleServiceNamespace;
using Xunit;

namespace SampleService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void HostedServiceAnswersClientsOverHttp()
        {
            Sample.Reset();
            // Assertions fail on the worker thread, so their exception is kept here and checked
            // with Assert.Null after Join.
            System.Exception failure = null;
            // Mono's ServiceHost.Close leaves its thread's transaction scope completed: host on a thread of the test's own
            var thread = new Thread(() =>
            {
                var host = Program.StartHost("http://localhost:8731/SampleService");
                try
                {
                    var factory = new ChannelFactory<ISampleService>(new BasicHttpBinding(), "http://localhost:8731/SampleService");
                    var client = factory.CreateChannel();

                    Assert.True(client.Init(Sample.Hash, Sample.Table, false, false));
                    Assert.Equal(new[] { "FirstName", "LastName" }, client.GetMatchingFields(Sample.Hash, Sample.Table));
                    Assert.Equal("3", Sample.Ids(client.GetMatches(Sample.Hash, Sample.Table, new[] { "Mary", "Jonson" }, 5)));
                    Assert.Equal("William", client.GetCommonName("Bill"));
                    Assert.True(client.Unload(Sample.Hash, Sample.Table));
                    factory.Close();
                }
                catch (System.Exception e)
                {
                    failure = e;
                }
                // Closes the host on the thread that opened it, after any failure has been caught.
                host.Close();
            });
            thread.Start();
            thread.Join();
            Assert.Null(failure);
        }

        [Fact]
        public void CommonNameGivesFormalNameOfNickname()
        {
            var service = Sample.Reset();

            // The lookup ignores case, and a name that is already formal comes back unchanged.
            Assert.Equal("William", service.GetCommonName("bill"));
            Assert.Equal("Mary", service.GetCommonName("Mary"));
        }
    }
}
