using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The tests share the stand-in, the singletons and the program's folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrafficEdge.Tests
{
	/// <summary>
	/// The stand-in service, started once by the tests on a free port.
	/// </summary>
	public static class StandIn
	{
		static TrafficServices.Server server;

		public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

		public static string Url { get; private set; }

		public static string Start()
		{
			if (server == null)
			{
				int port = FreePort();
				server = new TrafficServices.Server(port, 30);
				Url = "http://127.0.0.1:" + port + "/services/trafficservices.asmx";
			}
			return Url;
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static void WaitUntil(Func<bool> condition)
		{
			DateTime end = DateTime.Now.AddSeconds(30);
			while (!condition())
			{
				if (DateTime.Now > end)
					throw new TimeoutException();
				Thread.Sleep(100);
			}
		}

		/// <summary>
		/// A fresh program folder: a config.xml that points at the stand-in, and no saved state.
		/// </summary>
		public static void ResetProgramFolder()
		{
			File.WriteAllText(Path.Combine(Folder, "config.xml"), "<configuration><appSettings><add key=\"webServiceURL\" value=\""
				+ Start() + "\" /></appSettings></configuration>");
			foreach (string name in new string[] { "subscriptionList.xml", "availableImages.xml", "Cam.img" })
				File.Delete(Path.Combine(Folder, name));
		}
	}
}
