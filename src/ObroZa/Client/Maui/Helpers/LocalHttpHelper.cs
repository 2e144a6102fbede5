using System.Net;
using System.Net.Sockets;

namespace ObroZa.Client.Maui.Helpers
{
	public class LocalHttpHelper
	{
		/// <summary>
		/// Finds a free Tcp Port
		/// </summary>
		/// <returns></returns>
		public static int FreeTcpPort()
		{
			// Binding to port 0 lets the OS choose a free loopback port. The listener is stopped
			// before returning, so the port is not held open.
			int port; TcpListener listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port;
		}
	}
}
