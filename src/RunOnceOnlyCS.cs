/*
 * Keeps a single running copy per executable path. On load, CheckPrevious builds a name from the
 * path and tries to own a named mutex with that name. If another copy already owns it, this copy
 * broadcasts a window message registered under the same name and exits. The running copy restores
 * and activates its window in DefWndProc when that message arrives.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace RunOnceOnlyCS
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	
	public class Form1 : System.Windows.Forms.Form
	{
		[DllImport("USER32.DLL",EntryPoint="BroadcastSystemMessageA",ExactSpelling=true,CharSet=CharSet.Unicode,SetLastError=true,CallingConvention=CallingConvention.StdCall)]
		public static extern int BroadcastSystemMessage(int dwFlags,ref int pdwRecipients,int uiMessage,int wParam,int lParam);

		[DllImport("USER32.DLL",EntryPoint="RegisterWindowMessageW",ExactSpelling=true,CharSet=CharSet.Unicode,SetLastError=true,CallingConvention=CallingConvention.StdCall)]
		public static extern int RegisterWindowMessage(string pString);

		public const byte BSF_IGNORECURRENTTASK = 0x2;
		public const byte BSF_POSTMESSAGE = 0x10;
		public const byte BSM_APPLICATIONS = 0x8;

		/// <summary>
		/// Starts at 0 and stays 0 until CheckPrevious registers the message, so it must run before
		/// the matching in DefWndProc is meaningful.
		/// </summary>
		public int MessageId = 0;

		internal System.Windows.Forms.Label Label1;
		internal System.Windows.Forms.Label lblGUID;
		internal System.Windows.Forms.Label lblUnique;

		private System.ComponentModel.Container components = null;

		private string m_uniqueIdentifier = string.Empty;
		private System.Threading.Mutex m_Mutex;

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.Label1 = new System.Windows.Forms.Label();
			this.lblGUID = new System.Windows.Forms.Label();
			this.lblUnique = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// Label1
			// 
			this.Label1.Location = new System.Drawing.Point(8, 142);
			this.Label1.Name = "Label1";
			this.Label1.Size = new System.Drawing.Size(184, 52);
			this.Label1.TabIndex = 5;
			this.Label1.Text = "This app shows you a way to ensure the window app only runs once and it will brin" +
				"g up the existing application";
			// 
			// lblGUID
			// 
			this.lblGUID.AutoSize = true;
			this.lblGUID.Location = new System.Drawing.Point(8, 106);
			this.lblGUID.Name = "lblGUID";
			this.lblGUID.Size = new System.Drawing.Size(8, 16);
			this.lblGUID.TabIndex = 4;
			this.lblGUID.Text = "-";
			// 
			// lblUnique
			// 
			this.lblUnique.AutoSize = true;
			this.lblUnique.Location = new System.Drawing.Point(0, 78);
			this.lblUnique.Name = "lblUnique";
			this.lblUnique.Size = new System.Drawing.Size(292, 16);
			this.lblUnique.TabIndex = 3;
			this.lblUnique.Text = "This is a GUID so we know what form we are dealing with";
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 273);
			this.Controls.Add(this.Label1);
			this.Controls.Add(this.lblGUID);
			this.Controls.Add(this.lblUnique);
			this.Name = "Form1";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
			lblGUID.Text = System.Guid.NewGuid().ToString();
			this.CheckPrevious();
		}
		private void CheckPrevious()
		{
			// Backslashes are reserved in kernel object names for namespaces, so the path is
			// flattened; for example C:\Apps\a.exe becomes C:_Apps_a.exe.
			m_uniqueIdentifier = Application.ExecutablePath.Replace(@"\", "_");
			this.m_Mutex = new System.Threading.Mutex(false, this.m_uniqueIdentifier);
			// The same string yields the same message id in every process, so the two copies agree
			// on the message without sharing anything else.
			this.MessageId = RegisterWindowMessage(this.m_uniqueIdentifier);
			
			// Waits 1 ms for ownership; failure means another copy holds the mutex.
			if (!this.m_Mutex.WaitOne(1, true))
			{
				int dwRecipients = BSM_APPLICATIONS;
				int flags = 0;

				flags |= BSF_IGNORECURRENTTASK;
				flags |= BSF_POSTMESSAGE;

				// Posts the message to all applications except this one; the running copy picks it
				// up in DefWndProc.
				BroadcastSystemMessage(flags, ref dwRecipients, MessageId, 0, 0);
				Application.Exit();
			}
			
		}
		protected override void DefWndProc(ref System.Windows.Forms.Message m)
		{
			if (m.Msg == this.MessageId)
			{	
				// A minimized window is shown and restored before activation.
				if (this.WindowState == FormWindowState.Minimized)
				{
					this.Show();
					this.WindowState = FormWindowState.Normal;
				}
				this.Activate();
				this.Focus();
			}
			else
			{
				base.DefWndProc(ref m);
			}
		}
	}
}
