/*
 * Hosts NotificationManagerService in a ServiceHost and finds the FireSubscription dispatch
 * operation, whose invoker must be an AdapterInvoker. When that invoker is called directly on a
 * service whose Adapter was cleared, the service must end up with a MemoryStorageAdapter. The
 * operation also must not complete its transaction automatically.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using MinoTia.WSEventing.Adapters;
using MinoTia.WSLib;
using Xunit;

namespace MinoTia.WSEventing.Tests
{
    [Collection("Database")]
    public class AdapterTests
    {
        [Fact]
        public void ConfiguredServiceAdapterWrapsOperationsAndBuildsAMissingAdapter()
        {
            ServiceHost host = new ServiceHost(typeof(NotificationManagerService));
            host.Open();
            try
            {
                DispatchOperation operation = host.ChannelDispatchers.OfType<ChannelDispatcher>().SelectMany(d => d.Endpoints)
                    .SelectMany(e => e.DispatchRuntime.Operations).Single(o => o.Name == "FireSubscription");

                NotificationManagerService service = new NotificationManagerService();
                // With Adapter cleared, the invoker has to supply one before the operation runs.
                service.Adapter = null;
                object[] outputs;
                Message message = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "urn:orders/Created");
                IOperationInvoker invoker = Assert.IsType<AdapterInvoker>(operation.Invoker);
                invoker.Invoke(service, new object[] { message }, out outputs);
                Assert.IsType<MemoryStorageAdapter>(service.Adapter);
                // TransactionScopeRequired is set too, but Mono's own operation behaviour sets the
                // dispatch operation's TransactionRequired again afterwards
                Assert.False(operation.TransactionAutoComplete);
            }
            finally
            {
                host.Close();
            }
        }
    }
}
