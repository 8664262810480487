/*
 * Shows a notice strip along the bottom of a host form, with two text lines, a status and data
 * caption row, and a progress bar, and hides it again. The constructor builds a small and a larger
 * panel with matching controls and adds both to the form, hidden. Every progress setter writes the
 * same text or value to both sets of controls. A 500 ms timer drives Progress, and maxCount
 * decides what it does: -1, set by Show, loops the bar until Hide is called, while a positive
 * count, set by Popup, hides the notice after that many ticks. Dispose releases the timer and all
 * controls, which removes the panels from the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MelvoVio.TrafficEdge.UI.Data;
using MelvoVio.TrafficEdgeBusiness.UI;

namespace MelvoVio.TrafficEdge.UI.Types
{
	public class PopupNote : IDisposable
	{
		/// <summary>
		/// Host form, lent by the caller; the panels are added to its Controls, and their widths
		/// and positions come from its client area at construction.
		/// </summary>
		private Form baseForm = null;
		private string defaultMenuText = string.Empty;
		private Panel panelNotice;
		private Label labelNoticeTop;
		private Label labelNoticeBottom;
		private Label labelProgressBarStatus;
		private Label labelProgressBarData;
		private ProgressBar progressBar;

		private Panel panelNoticeBig;
		private Label labelNoticeTopBig;
		private Label labelNoticeBottomBig;
		private Label labelProgressBarStatusBig;
		private Label labelProgressBarDataBig;
		private ProgressBar progressBarBig;

		private Timer timer;

		/// <summary>
		/// Mode and limit in one value: -1 means the bar loops with no end, and a positive value is
		/// the tick count after which Progress hides the notice.
		/// </summary>
		private int maxCount = -1;
		/// <summary>
		/// Ticks counted since Popup last reset it to zero; only compared against maxCount when
		/// maxCount is positive.
		/// </summary>
		private int currentCount;
		private int heightPanel = 55;
		/// <summary>
		/// Big panel height: 55 * 3 - 30 = 135 pixels, against 55 for the small one.
		/// </summary>
		private int heightPanelBig = (55 * 3) - 30;

		/// <summary>
		/// Static, so the value is shared by all PopupNote instances.
		/// </summary>
		private static bool isUnregisteredVisible;
		public static bool IsUnregisteredVisible
		{
			get { return isUnregisteredVisible; }
			set { isUnregisteredVisible = value; }
		}

		public string DefaultMenuText
		{
			get { return this.defaultMenuText; }
			set { this.defaultMenuText = value; }
		}
        
		/// <summary>
		/// Static and shared by all instances, starting at -1.
		/// </summary>
		private static Int32 locationY = -1;
		public static int LocationY
		{
			get { return locationY; }
			set { locationY = value; }
		}

		public PopupNote(Form initBaseForm, string initDefaultMenuText)
		{
			this.baseForm = initBaseForm;
			this.DefaultMenuText = initDefaultMenuText;

			this.timer = new Timer();
			this.timer.Tick += new EventHandler(Progress);
			this.timer.Interval = 500;
            
			//Popup Notice
			this.panelNotice = new Panel();
			this.labelNoticeBottom = new Label();
			this.labelNoticeTop = new Label();
			this.labelProgressBarData = new Label();
			this.labelProgressBarStatus = new Label();
			this.progressBar = new ProgressBar();

			this.panelNoticeBig = new Panel();
			this.labelNoticeBottomBig = new Label();
			this.labelNoticeTopBig = new Label();
			this.labelProgressBarDataBig = new Label();
			this.labelProgressBarStatusBig = new Label();
			this.progressBarBig = new ProgressBar();
           
			//
			// labelNoticeTop
			//
			this.labelNoticeTop.Font = new System.Drawing.Font("Nina", 10, FontStyle.Bold);
			// panelNotice.Top is still 0 here because the panel has not been placed yet, so the
			// rows stack from y 0: top text 0–16, bottom text 16–32, status and data 32–46, bar
			// 46–54, just inside the 55 pixel panel.
			this.labelNoticeTop.Location = new System.Drawing.Point(0, this.panelNotice.Top);
			this.labelNoticeTop.Size = new System.Drawing.Size(this.baseForm.ClientRectangle.Width, 16);

			this.labelNoticeTopBig.Font = new System.Drawing.Font("Nina", 10, FontStyle.Bold);
			// The big set takes its offsets from the small set's controls, so its rows sit at the
			// same y values inside the taller panel.
			this.labelNoticeTopBig.Location = new System.Drawing.Point(0, this.panelNotice.Top);
			this.labelNoticeTopBig.Size = new System.Drawing.Size(this.baseForm.ClientRectangle.Width, 16);

			//
			// labelNoticeBottom
			//
			this.labelNoticeBottom.Font = new System.Drawing.Font("Nina", 9.75F, FontStyle.Regular);
			this.labelNoticeBottom.Location = new System.Drawing.Point(0, this.labelNoticeTop.Bottom);
			this.labelNoticeBottom.Size = new System.Drawing.Size(this.baseForm.ClientRectangle.Width, 16);

			this.labelNoticeBottomBig.Font = new System.Drawing.Font("Nina", 9.75F, FontStyle.Regular);
			this.labelNoticeBottomBig.Location = new System.Drawing.Point(0, this.labelNoticeTop.Bottom);
			this.labelNoticeBottomBig.Size = new System.Drawing.Size(this.baseForm.ClientRectangle.Width, 16);
            
			//
			// labelProgressBarStatus
			//
			this.labelProgressBarStatus.Font = new System.Drawing.Font("Nina", 8, FontStyle.Regular);
			this.labelProgressBarStatus.Location = new System.Drawing.Point(0, this.labelNoticeBottom.Bottom);
			this.labelProgressBarStatus.Size = new System.Drawing.Size(this.baseForm.ClientRectangle.Width / 2, 14);

			this.labelProgressBarStatusBig.Font = new System.Drawing.Font("Nina", 8, FontStyle.Regular);
			this.labelProgressBarStatusBig.Location = new System.Drawing.Point(0, this.labelNoticeBottom.Bottom);
			this.labelProgressBarStatusBig.Size = new System.Drawing.Size(this.baseForm.ClientRectangle.Width / 2, 14);

			//
			// labelProgressBarData
			//
			this.labelProgressBarData.Font = new System.Drawing.Font("Nina", 8, FontStyle.Regular);
			// Status and data share one row, each half the form width; the data label starts at
			// the midpoint and is right-aligned, so its text ends at the right edge.
			this.labelProgressBarData.Location = new System.Drawing.Point(this.baseForm.ClientRectangle.Width / 2, this.labelNoticeBottom.Bottom);
			this.labelProgressBarData.Size = new System.Drawing.Size(this.baseForm.ClientRectangle.Width / 2, 14);
			this.labelProgressBarData.TextAlign = ContentAlignment.TopRight;

			this.labelProgressBarDataBig.Font = new System.Drawing.Font("Nina", 8, FontStyle.Regular);
			this.labelProgressBarDataBig.Location = new System.Drawing.Point((this.baseForm.ClientRectangle.Width / 2), this.labelNoticeBottom.Bottom);
			this.labelProgressBarDataBig.Size = new System.Drawing.Size(this.baseForm.ClientRectangle.Width / 2, 14);
			this.labelProgressBarDataBig.TextAlign = ContentAlignment.TopRight;

			//
			// progressBar
			//
			this.progressBar.Location = new System.Drawing.Point(1, this.labelProgressBarStatus.Bottom);
			// The bar starts one pixel in from the left and is four pixels narrower than the form.
			this.progressBar.Size = new System.Drawing.Size(this.baseForm.ClientRectangle.Width - 4, 8);

			this.progressBarBig.Location = new System.Drawing.Point(1, this.labelProgressBarStatus.Bottom);
			this.progressBarBig.Size = new System.Drawing.Size(this.baseForm.ClientRectangle.Width - 4, 8);
            
			// Bottom, left and right anchors keep each control tied to its panel's bottom edge and
			// stretched across its width when the panel resizes.
			this.labelNoticeTop.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			this.labelNoticeBottom.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			this.labelProgressBarData.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			this.labelProgressBarStatus.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			this.progressBar.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);

			this.labelNoticeTopBig.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right); 
			this.labelNoticeBottomBig.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			this.labelProgressBarDataBig.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			this.labelProgressBarStatusBig.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			this.progressBarBig.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);

			//
			// panelNotice
			//
			this.panelNotice.BackColor = Color.AntiqueWhite;
			this.panelNotice.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			this.panelNotice.Visible = false;
			// Placed flush with the bottom of the client area: with a client height of 320 the
			// small panel starts at y 265 and the big one at 185. It starts hidden; Show and Hide
			// switch its visibility.
			this.panelNotice.Location = new System.Drawing.Point(0, this.baseForm.ClientRectangle.Height - this.heightPanel);
			this.panelNotice.Size = new System.Drawing.Size(this.baseForm.ClientRectangle.Width, this.heightPanel);
			this.panelNotice.Controls.Add(this.labelNoticeBottom);
			this.panelNotice.Controls.Add(this.labelNoticeTop);
			this.panelNotice.Controls.Add(this.labelProgressBarStatus);
			this.panelNotice.Controls.Add(this.labelProgressBarData);
			this.panelNotice.Controls.Add(this.progressBar);
			DpiHelper.AdjustAllPanelControls(this.panelNotice, this.heightPanel);
			DpiHelper.AdjustPanelControl(this.panelNotice, this.heightPanel);
			this.baseForm.Controls.Add(this.panelNotice);

			this.panelNoticeBig.BackColor = Color.AntiqueWhite;
			this.panelNoticeBig.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			this.panelNoticeBig.Location = new System.Drawing.Point(0, this.baseForm.ClientRectangle.Height - this.heightPanelBig);
			this.panelNoticeBig.Size = new System.Drawing.Size(this.baseForm.ClientRectangle.Width, this.heightPanelBig);
			this.panelNoticeBig.Visible = false;
			this.panelNoticeBig.Controls.Add(this.labelNoticeBottomBig);
			this.panelNoticeBig.Controls.Add(this.labelNoticeTopBig);
			this.panelNoticeBig.Controls.Add(this.labelProgressBarStatusBig);
			this.panelNoticeBig.Controls.Add(this.labelProgressBarDataBig);
			this.panelNoticeBig.Controls.Add(this.progressBarBig);
			DpiHelper.AdjustAllPanelControls(this.panelNoticeBig, this.heightPanelBig);
			DpiHelper.AdjustPanelControl(this.panelNoticeBig, this.heightPanelBig);
			this.baseForm.Controls.Add(this.panelNoticeBig);
		}

		/// <summary>
		/// Timer tick, every 500 ms. With a positive maxCount it hides the notice once currentCount
		/// exceeds it; with -1 it advances the looping bar on each tick. currentCount grows in both
		/// modes but is only checked in the timed one.
		/// </summary>
		private void Progress(object sender, EventArgs e)
		{
			if ((this.maxCount > 0) && (this.currentCount > this.maxCount))
			{
				this.Hide();
			}
			else
			{
				if (this.maxCount == -1)
				{
					this.SetProgressAutoIncr();
				}
				this.currentCount++;
			}
		}

		/// <summary>
		/// The panel is brought to front before it is made visible so it draws over the form's
		/// other controls. Only the small panel is shown here, though the progress captions of both
		/// sets are updated.
		/// </summary>
		public void Show(string initTopText, string initBottomText, bool withTimer)
		{
			panelNotice.BringToFront();
			this.panelNotice.Visible = true;
			this.labelNoticeTop.Text = initTopText;
			this.labelNoticeBottom.Text = initBottomText;
			// Resets to the looping mode, which Popup overwrites after this call; currentCount is
			// not reset here.
			this.maxCount = -1;
			this.timer.Enabled = withTimer;
			// 0 must lie between the bars' Minimum and Maximum, because ProgressBar rejects a
			// Value outside its range.
			this.SetProgressValue(0);

			// Without the timer the progress row is cleared and the bar hidden, leaving only the
			// two text lines. With the timer the status reads Initializing and the bar loops until
			// Hide.
			if (withTimer == false)
			{
				this.labelProgressBarStatus.Text = this.labelProgressBarData.Text = string.Empty;
				this.progressBar.Visible = false;
				this.labelProgressBarStatusBig.Text = this.labelProgressBarDataBig.Text = string.Empty;
				this.progressBarBig.Visible = false;
			}
			else
			{
				this.labelProgressBarStatus.Text = "Initializing";
				this.labelProgressBarData.Text = string.Empty;
				this.progressBar.Visible = true;
				this.labelProgressBarStatusBig.Text = "Initializing";
				this.labelProgressBarDataBig.Text = string.Empty;
				this.progressBarBig.Visible = true;
			}

			ApplicationEx.DoEvents();
		}

		/// <summary>
		/// Timed notice: shows the text with no progress bar and hides it after a number of timer
		/// ticks. A seconds value outside 1–100 falls back to 3.
		/// </summary>
		public void Popup(string initTopText, string initBottomText, int secondsToDisplay)
		{
			this.Show(initTopText, initBottomText, false);

			this.currentCount = 0;
			if ((secondsToDisplay <= 0) || (secondsToDisplay > 100))
			{
				secondsToDisplay = 3;
			}
			// Ticks to wait: for the default 3 seconds, 3000 / 500 = 6. Progress hides only when
			// currentCount exceeds 6, which happens on the eighth tick, so the notice stays about
			// 4 seconds.
			this.maxCount = (secondsToDisplay * 1000) / this.timer.Interval;
            
			// The timer is started after Show, because Show turned it off when passed withTimer
			// false.
			this.timer.Enabled = true;
		}

		/// <summary>
		/// Puts both bar sets back to their Show-time state (value 0, status Initializing, empty
		/// data). It then hides both panels, sends them back and stops the timer, so a later Show
		/// or Popup starts clean. It also restores the default cursor.
		/// </summary>
		public void Hide()
		{
			this.SetProgressValue(0);
			this.SetProgressBarStatus("Initializing");
			this.SetProgressBarData(string.Empty);

			this.panelNotice.Visible = false;
			panelNotice.SendToBack();
			timer.Enabled = false;

			this.panelNoticeBig.Visible = false;
			panelNoticeBig.SendToBack();
			timer.Enabled = false;

			System.Windows.Forms.Cursor.Current = Cursors.Default;

			ApplicationEx.DoEvents();
		}

		/// <summary>
		/// Clears the status and data captions of both sets, but leaves the bar values and
		/// visibility as they are.
		/// </summary>
		public void ResetProgressBarText()
		{
			this.labelProgressBarStatus.Text = this.labelProgressBarData.Text = string.Empty;
			this.labelProgressBarStatusBig.Text = this.labelProgressBarDataBig.Text = string.Empty;
		}

		public void SetProgressBarStatus(string status)
		{
			this.labelProgressBarStatus.Text = status;
		    this.labelProgressBarStatusBig.Text = status;
		}

		public void SetProgressBarData(string data)
		{
            this.labelProgressBarData.Text = data;
            this.labelProgressBarDataBig.Text = data;
		}

		/// <summary>
		/// Sets the range on both bars and moves each bar to the minimum. Show and Hide later set
		/// the value to 0, so the range has to include 0.
		/// </summary>
		public void SetProgressInitial(int minimum, int maximum)
		{
			this.progressBar.Minimum = minimum;
			this.progressBar.Maximum = maximum;
			this.progressBar.Value = minimum;

			this.progressBarBig.Minimum = minimum;
			this.progressBarBig.Maximum = maximum;
			this.progressBarBig.Value = minimum;
		}

		public void SetProgressValue(int val)
		{
			this.progressBar.Value = val;
			this.progressBarBig.Value = val;
		}

		/// <summary>
		/// Steps each bar by 10 and wraps it to Minimum once the value passes Maximum - 10. With
		/// the default range 0–100 it runs 0, 10, …, 90, 100 and then back to 0, one step per 500
		/// ms tick in the looping mode.
		/// </summary>
		public void SetProgressAutoIncr()
		{
			if (this.progressBar.Value > (this.progressBar.Maximum - 10))
				this.progressBar.Value = this.progressBar.Minimum;
			else
				this.progressBar.Value += 10;

            if (this.progressBarBig.Value > (this.progressBarBig.Maximum - 10))
                this.progressBarBig.Value = this.progressBarBig.Minimum;
            else
                this.progressBarBig.Value += 10;
		}

		/// <summary>
		/// Acts only when disposing is true; a call with false releases nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if( disposing )
			{
				if (timer != null)
				{
					// The timer is released first, before the controls its tick handler works on.
					this.timer.Dispose();
				}

				if (this.baseForm != null)
				{
					// The form belongs to the caller and stays in use; disposing the panels below
					// takes them off it.
					this.baseForm = null;
				}

				if (this.panelNotice != null)
				{
					// In Windows Forms, disposing a panel also disposes its child controls. The
					// label and bar calls that follow therefore reach controls that are already
					// disposed, and a repeated Dispose has no further effect.
					this.panelNotice.Dispose();
				}

				if (this.labelNoticeTop != null)
				{
					this.labelNoticeTop.Dispose();
				}

				if (this.labelNoticeBottom != null)
				{
					this.labelNoticeBottom.Dispose();
				}

				if (this.labelProgressBarStatus != null)
				{
					this.labelProgressBarStatus.Dispose();
				}

				if (this.labelProgressBarData != null)
				{
					this.labelProgressBarData.Dispose();
				}

				if (this.progressBar != null)
				{
					this.progressBar.Dispose();
				}

				if (this.panelNoticeBig != null)
				{
					this.panelNoticeBig.Dispose();
				}

				if (this.labelNoticeTopBig != null)
				{
					this.labelNoticeTopBig.Dispose();
				}

				if (this.labelNoticeBottomBig != null)
				{
					this.labelNoticeBottomBig.Dispose();
				}

				if (this.labelProgressBarStatusBig != null)
				{
					this.labelProgressBarStatusBig.Dispose();
				}

				if (this.labelProgressBarDataBig != null)
				{
					this.labelProgressBarDataBig.Dispose();
				}

				if (this.progressBarBig != null)
				{
					this.progressBarBig.Dispose();
				}
				
			}

		}

		/// <summary>
		/// Releases the timer and controls through Dispose(true), then tells the garbage collector
		/// this object needs no finalization.
		/// </summary>
		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}
	}
}
