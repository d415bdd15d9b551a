using System;
using System.Configuration;
using System.ServiceModel;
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

        /// <summary>Opens a ServiceHost for CoreService with BasicHttpBinding at the address.</summary>
        public static ServiceHost Open(string address)
        {
            ServiceHost host = new ServiceHost(typeof(CoreService), new Uri(address));
            host.AddServiceEndpoint(typeof(ICoreService), new BasicHttpBinding(), "");
            host.Open();
            return host;
        }
    }
}
