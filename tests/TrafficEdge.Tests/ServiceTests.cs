/*
 * Drives ServiceManager and DownloadManager against a local HTTP server and waits on their
 * callbacks. Call and Download start an asynchronous request and block on a ManualResetEvent for
 * up to 30 seconds. The event is set by a Finished or Error state, and the helper returns that
 * state with its args. Call also records each state it sees into the static states list. Each test
 * points the static Config.WebServiceURL at a server before calling, so settings carry over from
 * test to test.
 */
using System;
using System.Collections;
using System.Threading;
using MelvoVio.TrafficEdge.UI.Data;
using MelvoVio.TrafficEdgeBusiness.Data;
using MelvoVio.TrafficEdgeBusiness.Data.Types;
using Xunit;

namespace TrafficEdge.Tests
{
	public class ServiceTests
	{
		/// <summary>
		/// The states the last call went through.
		/// </summary>
		static ArrayList states;

		/// <summary>
		/// Makes a call through ServiceManager and returns its last state and that state's args.
		/// </summary>
		static object[] Call(CallType callType, params object[] parameters)
		{
			// Calls made through this overload each get a new ServiceManager.
			return Call(new ServiceManager(), callType, parameters);
		}

		static object[] Call(ServiceManager manager, CallType callType, params object[] parameters)
		{
			object[] end = null;
			ManualResetEvent done = new ManualResetEvent(false);
			// A new synchronized list for each call, because the callback runs on another thread
			// and states should hold only this call's states.
			states = ArrayList.Synchronized(new ArrayList());
			manager.BeginInvoke(callType, delegate(CallState state, object args)
			{
				states.Add(state);
				// Finished and Error end the wait; Connecting and Connected are only recorded.
				if (state == CallState.Finished || state == CallState.Error)
				{
					end = new object[] { state, args };
					done.Set();
				}
			}, parameters);
			// The test fails instead of hanging if no end state arrives within 30 seconds. end is
			// read only after the event is set.
			Assert.True(done.WaitOne(30000));
			return end;
		}

		[Fact]
		public void ServiceCallsBringTheCityListAndTheCamerasOfTheActiveCities()
		{
			// StandIn.Start creates the local server on first use and returns its service address,
			// so later tests reuse the same server.
			Config.WebServiceURL = StandIn.Start();

			object[] cities = Call(CallType.RefreshSubscriptions);
			// A successful call reports Connecting, Connected and Finished in that order. Finished
			// carries the city-list XML as its args.
			Assert.Equal(new object[] { CallState.Connecting, CallState.Connected, CallState.Finished }, states.ToArray());
			SubscriptionList.Singleton.LoadFromXML((string)cities[1]);
			Assert.True(SubscriptionList.Singleton.ContainsSubscription("Portland"));

			// RefreshImages takes the active-subscriptions XML of the chosen cities as its
			// parameter.
			object[] cameras = Call(CallType.RefreshImages,
				SubscriptionList.Singleton.ActiveSubscriptionXML(new ArrayList(new string[] { "Portland" })).OuterXml);
			Assert.Equal(CallState.Finished, cameras[0]);
			AvailableImages.Singleton.LoadFromXML((string)cameras[1]);
			ArrayList images = AvailableImages.Singleton.Available.FindAllImages();
			Assert.Equal(2, images.Count);
			Assert.Equal("I-84 at NE 33rd Ave", ((ImageInstance)images[0]).ImageName);
			Assert.False(AvailableImages.Singleton.IsUserRegistered);
			// A new user gets a trial expiry between 29 and 30 days from now; any time in that
			// one-day window passes.
			Assert.InRange(AvailableImages.Singleton.TrialExpiration, DateTime.Now.AddDays(29), DateTime.Now.AddDays(30));

			// A call started while another is pending replaces it; the first's end is not reported.
			ServiceManager manager = new ServiceManager();
			ArrayList first = ArrayList.Synchronized(new ArrayList());
			// This call is left pending; the next call on the same manager replaces it.
			manager.BeginInvoke(CallType.RefreshSubscriptions, delegate(CallState state, object args) { first.Add(state); });
			object[] version = Call(manager, CallType.CheckVersionDate);
			Assert.Equal(new object[] { CallState.Finished, "20080321" }, version);
			// Half a second gives the replaced call time to end. Neither Finished nor Error from
			// it may reach its callback.
			Thread.Sleep(500);
			Assert.DoesNotContain(CallState.Finished, first.ToArray());
			Assert.DoesNotContain(CallState.Error, first.ToArray());
		}

		[Fact]
		public void OnceTheTrialHasEndedTheServiceSendsNoCameras()
		{
			int port = StandIn.FreePort();
			// A second server, built with 0 where StandIn uses 30. It is stopped in finally.
			TrafficServices.Server server = new TrafficServices.Server(port, 0);
			try
			{
				Config.WebServiceURL = "http://127.0.0.1:" + port + "/services/trafficservices.asmx";
				object[] cameras = Call(CallType.RefreshImages,
					SubscriptionList.Singleton.ActiveSubscriptionXML(new ArrayList(new string[] { "Portland" })).OuterXml);
				AvailableImages.Singleton.LoadFromXML((string)cameras[1]);
				// The reply holds no images and an expiry no later than now.
				Assert.Empty(AvailableImages.Singleton.Available.FindAllImages());
				Assert.False(AvailableImages.Singleton.IsUserRegistered);
				Assert.True(AvailableImages.Singleton.TrialExpiration <= DateTime.Now);
			}
			finally
			{
				server.Stop();
			}
		}

		[Fact]
		public void CallToAnAddressWhereNothingListensEndsInError()
		{
			// FreePort returns a port that has just been released, so nothing listens there. Each
			// of the three call types fails with its own error code.
			Config.WebServiceURL = "http://127.0.0.1:" + StandIn.FreePort() + "/services/trafficservices.asmx";
			Assert.Equal(new object[] { CallState.Error, ErrorCode.RefreshSubscriptionsFailed }, Call(CallType.RefreshSubscriptions));
			Assert.Equal(new object[] { CallState.Error, ErrorCode.CheckUserFailed }, Call(CallType.CheckUser, "x"));
			Assert.Equal(new object[] { CallState.Error, ErrorCode.CameraLinkRefreshError }, Call(CallType.RefreshImages, "<activeSubscriptions />"));
		}

		static object[] Download(string url, DownloadManager manager)
		{
			object[] end = null;
			ManualResetEvent done = new ManualResetEvent(false);
			manager.DownloadStateChange += delegate(DownloadState state, object args)
			{
				// Only Finished and Error end the wait; Receiving and other states are ignored
				// here.
				if (state == DownloadState.Finished || state == DownloadState.Error)
				{
					end = new object[] { state, args };
					done.Set();
				}
			};
			manager.BeginRequest(new Uri(url));
			Assert.True(done.WaitOne(30000));
			return end;
		}

		[Fact]
		public void CameraPictureIsDownloadedAndReadBack()
		{
			// The camera address is the service address with its path swapped for the URL-encoded
			// camera name.
			string camera = StandIn.Start().Replace("services/trafficservices.asmx", "camera/I-84%20at%20NE%2033rd%20Ave");
			DownloadManager manager = new DownloadManager();
			Assert.Equal(DownloadState.Finished, Download(camera, manager)[0]);
			// GetFileContents is static and is read through the type, not the manager. Its length
			// must equal the manager's Total.
			byte[] picture = DownloadManager.GetFileContents.ToArray();
			Assert.Equal(manager.Total, picture.Length);
			// The bytes must start with the PNG signature.
			Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new byte[] { picture[0], picture[1], picture[2], picture[3] });

			// An unknown camera name ends in Error, with ErrorCode.Exception as args.
			Assert.Equal(new object[] { DownloadState.Error, ErrorCode.Exception }, Download(camera + "x", new DownloadManager()));

			// A new request replaces one still running, whose end no longer counts.
			manager = new DownloadManager();
			// This request would fail. The Download on the same manager replaces it and must still
			// report Finished.
			manager.BeginRequest(new Uri(camera + "x"));
			Assert.Equal(DownloadState.Finished, Download(camera, manager)[0]);

			// Disposed while the picture comes in, a manager stops and tells nothing more.
			DownloadManager disposed = new DownloadManager();
			ArrayList after = ArrayList.Synchronized(new ArrayList());
			ManualResetEvent receiving = new ManualResetEvent(false);
			// On the first Receiving state, the handler disposes the manager and sets receiving.
			// Every later state would be added to after, which must stay empty.
			disposed.DownloadStateChange += delegate(DownloadState state, object args)
			{
				if (receiving.WaitOne(0))
					after.Add(state);
				else if (state == DownloadState.Receiving)
				{
					disposed.Dispose();
					receiving.Set();
				}
			};
			disposed.BeginRequest(new Uri(camera));
			Assert.True(receiving.WaitOne(30000));
			// Late callbacks get half a second to arrive before the check.
			Thread.Sleep(500);
			Assert.Empty(after);
			Assert.False(disposed.IsRunning);
		}
	}
}
