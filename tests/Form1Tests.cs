using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RunOnceOnlyCS.Tests
{
	public class Form1Tests
	{
		// the name CheckPrevious gives the mutex and the message
		static readonly string Name = Application.ExecutablePath.Replace(@"\", "_");

		// lets the form handle its events until done, or two seconds have passed
		static void Wait(Func<bool> done)
		{
			for (int i = 0; i < 20 && !done(); i++)
			{
				Application.DoEvents();
				Thread.Sleep(100);
			}
		}

		// shows a Form1 to the test; it keeps the mutex on this thread, which the next test's form must find free
		static void WithShownForm(Action<Form1> test)
		{
			var form = new Form1();
			try
			{
				form.Show();
				test(form);
			}
			finally
			{
				form.Dispose();
				// Ownership belongs to the thread, not the handle, so a fresh handle to the same
				// name releases what the form took.
				using (var mutex = new Mutex(false, Name))
					mutex.ReleaseMutex();
			}
		}

		static void Broadcast(int message)
		{
			int recipients = Form1.BSM_APPLICATIONS;
			Form1.BroadcastSystemMessage(Form1.BSF_POSTMESSAGE, ref recipients, message, 0, 0);
		}

		[Fact]
		public void StartShowsANewGuidAndRegistersTheMessage()
		{
			WithShownForm(form =>
			{
				// Parse throws, failing the test, unless the label holds a GUID.
				Guid.Parse(form.Controls["lblGUID"].Text);
				// Registered window messages always fall in 0xC000–0xFFFF.
				Assert.InRange(form.MessageId, 0xC000, 0xFFFF);
			});
		}

		[Fact]
		public void SecondLaunchFindsTheMutexHeldAndExits()
		{
			var taken = new ManualResetEvent(false);
			var done = new ManualResetEvent(false);
			// The mutex is taken on another thread because a mutex owned by the form's own thread
			// would be re-entered, not found held.
			var first = new Thread(() =>
			{
				using (var mutex = new Mutex(false, Name))
				{
					mutex.WaitOne();
					taken.Set();
					done.WaitOne();
					mutex.ReleaseMutex();
				}
			});
			first.Start();
			taken.WaitOne();
			var form = new Form1();
			form.Show();
			Wait(() => form.IsDisposed);
			done.Set();
			first.Join();
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void ItsMessageBringsUpTheMinimizedForm()
		{
			WithShownForm(form =>
			{
				form.WindowState = FormWindowState.Minimized;
				Wait(() => form.WindowState == FormWindowState.Minimized);
				// A different message id must be ignored, so the form stays minimized through the
				// full two-second wait.
				Broadcast(form.MessageId + 1);
				Wait(() => form.WindowState != FormWindowState.Minimized);
				Assert.Equal(FormWindowState.Minimized, form.WindowState);
				Broadcast(form.MessageId);
				Wait(() => form.WindowState == FormWindowState.Normal);
				Assert.Equal(FormWindowState.Normal, form.WindowState);
			});
		}
	}
}
