using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Core
{
    /// <summary>
    /// Makes a CoreService for each call and disposes it when WCF releases it, so that its DatabaseManager
    /// closes its connection (Mono's WCF disposes no instance by itself and releases only those of such a provider).
    /// </summary>
    public class CoreServiceInstances : IServiceBehavior, IInstanceProvider
    {
        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ChannelDispatcher channel in host.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpoint in channel.Endpoints)
                    endpoint.DispatchRuntime.InstanceProvider = this;
            }
        }

        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host,
            Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters)
        {
        }

        public void Validate(ServiceDescription description, ServiceHostBase host)
        {
        }

        public object GetInstance(InstanceContext context)
        {
            return new CoreService();
        }

        public object GetInstance(InstanceContext context, Message message)
        {
            return new CoreService();
        }

        public void ReleaseInstance(InstanceContext context, object instance)
        {
            ((IDisposable)instance).Dispose();
        }
    }
}
