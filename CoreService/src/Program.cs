/*
 * Starts CoreService at the address given by the Address appSetting and keeps it open until Enter
 * is pressed. When Enter is pressed, disposing the host closes it. The tests call Open to host the
 * same service on a free port.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Description;
using RRClient.ServiceReference1;

namespace Core
{
    public static class Program
    {
        public static void Main()
        {
            using (ServiceHost host = Open(ConfigurationManager.AppSettings["Address"]))
            {
                Console.WriteLine("CoreService listens at " + host.BaseAddresses[0]);
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
            }
        }

        /// <summary>Opens a ServiceHost for CoreService with BasicHttpBinding at the address; each call's
        /// instance is released (disposed by CoreServiceInstances) after the call.</summary>
        public static ServiceHost Open(string address)
        {
            ServiceHost host = new ServiceHost(typeof(CoreService), new Uri(address));
            // The empty relative address puts the endpoint at the base address itself.
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(ICoreService), new BasicHttpBinding(), "");
            foreach (OperationDescription operation in endpoint.Contract.Operations)
                operation.Behaviors.Find<OperationBehaviorAttribute>().ReleaseInstanceMode = ReleaseInstanceMode.AfterCall;
            host.Description.Behaviors.Add(new CoreServiceInstances());
            host.Open();
            return host;
        }
    }
}
