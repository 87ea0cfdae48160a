/*
 * Opens a WCF ServiceHost for each of three service types, with endpoints from the application
 * configuration, and prints every endpoint address. It then blocks until Ctrl+C and closes the
 * hosts.
 */
using System;
using System.ServiceModel;
using System.Threading;
using VelroLor.File.Core;
using VelroLor.Membership.Core.Service;
using VelroLor.Messaging.Core;

namespace VelroLor.Host
{
    /// <summary>
    /// Hosts the file, membership and messaging services at the endpoints of its configuration file until it is stopped.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var hosts = new[] { new ServiceHost(typeof(FileService)), new ServiceHost(typeof(Authentication)), new ServiceHost(typeof(MessagingService)) };
            foreach (var host in hosts)
            {
                host.Open();
                foreach (var endpoint in host.Description.Endpoints)
                    Console.WriteLine("{0} listening at {1}", host.Description.Name, endpoint.Address);
            }

            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, eventArgs) =>
            {
                // Cancelling the event keeps the process from ending at once, so WaitOne returns
                // and the hosts are closed.
                eventArgs.Cancel = true;
                stopped.Set();
            };
            stopped.WaitOne();

            foreach (var host in hosts)
                host.Close();
        }
    }
}
