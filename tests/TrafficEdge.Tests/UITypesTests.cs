/*
 * Checks ApplicationEx message filtering, AutoRefresher timing and PopupNote disposal. The tests
 * use short intervals and poll with StandIn.WaitUntil. Recorder is a message handler that adds
 * each message id it sees to a synchronized list and returns false from PreFilterMessage.
 */
using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using MelvoVio.TrafficEdge.UI.Types;
using MelvoVio.TrafficEdgeBusiness.UI;
using Xunit;

namespace TrafficEdge.Tests
{
	public class UITypesTests
	{
		class Recorder : MelvoVio.TrafficEdgeBusiness.UI.IMessageFilter
		{
			public ArrayList Messages = ArrayList.Synchronized(new ArrayList());

			public bool PreFilterMessage(ref Microsoft.WindowsCE.Forms.Message m)
			{
				Messages.Add(m.Msg);
				return false;
			}
		}

		[Fact]
		public void ApplicationExHandsOnlyTheNamedMessagesToItsHandlers()
		{
			// A window's paint message (WM_PAINT) goes through the message loop wherever it runs.
			const int paint = 0x000F;
			Recorder recorder = new Recorder();
			// Handlers receive only message ids registered with AddMessageFilter, so every
			// recorded id must be the paint message.
			ApplicationEx.AddMessageFilter((WindowMessage)paint);
			ApplicationEx.AddMessageHandler(recorder);
			Form form = null;
			// Run blocks, so the form runs on its own thread. Invoke then closes it on that
			// thread, which ends Run and lets Join succeed.
			Thread thread = new Thread(delegate()
			{
				form = new Form();
				ApplicationEx.Run(form);
			});
			thread.Start();

			StandIn.WaitUntil(delegate { return recorder.Messages.Count > 0; });
			form.Invoke(new MethodInvoker(form.Close));
			Assert.True(thread.Join(10000));
			foreach (int message in recorder.Messages)
				Assert.Equal(paint, message);
		}

		[Fact]
		public void AutoRefresherTicksAtItsIntervalUntilTurnedOff()
		{
			int ticks = 0;
			AutoRefresher refresher = new AutoRefresher();
			refresher.Tick += delegate { Interlocked.Increment(ref ticks); };
			refresher.AutoRefreshInterval = 50;
			refresher.Start();
			StandIn.WaitUntil(delegate { return ticks >= 3; });

			// Setting the interval to None stops the ticks. After 100 ms of grace for a tick
			// already under way, the count must hold steady for 300 ms.
			refresher.AutoRefreshInterval = (int)AutoRefreshIntervals.None;
			Thread.Sleep(100);
			int stopped = ticks;
			Thread.Sleep(300);
			Assert.Equal(stopped, ticks);

			// An interval set while paused takes effect on Resume.
			refresher.Pause();
			refresher.AutoRefreshInterval = 50;
			refresher.Resume();
			StandIn.WaitUntil(delegate { return ticks >= stopped + 2; });
			refresher.Stop();
		}

		[Fact]
		public void AutoRefresherStoppedOrDisposedDuringATickTicksNoMore()
		{
			foreach (bool dispose in new bool[] { false, true })
			{
				int ticks = 0;
				AutoRefresher refresher = new AutoRefresher();
				// The tick handler stops or disposes the refresher itself. In both cases exactly
				// one tick must happen and IsRunning must end false.
				refresher.Tick += delegate
				{
					Interlocked.Increment(ref ticks);
					if (dispose)
						refresher.Dispose();
					else
						refresher.Stop();
				};
				refresher.AutoRefreshInterval = 50;
				refresher.Start();
				StandIn.WaitUntil(delegate { return ticks > 0; });
				Thread.Sleep(300);
				Assert.Equal(1, ticks);
				Assert.False(refresher.IsRunning);
			}
		}

		[Fact]
		public void PopupNoteLeavesItsFormInUseWhenDisposed()
		{
			Form form = new Form();
			int controls = form.Controls.Count;
			// Disposing the note must leave its form undisposed and with the same number of
			// controls.
			new PopupNote(form, "Done").Dispose();
			Assert.False(form.IsDisposed);
			Assert.Equal(controls, form.Controls.Count);
			form.Dispose();
		}
	}
}
