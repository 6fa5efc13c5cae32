/*
 * A helper process that either deletes one file or downloads, unpacks and starts an update,
 * showing its progress in a small window. Main reads proxy settings from the command line, shows
 * the window, and builds an Application whose constructor picks a worker thread from the
 * "/Action:" argument. Each worker posts all window changes through BeginInvoke, so they run on
 * the UI thread that Application.Run pumps. Every worker path ends by posting CloseWindow. If the
 * user closes the window first, the Closing handler aborts and joins the worker.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;

namespace Reflector
{
	internal class Application
	{
		private ApplicationWindow		applicationWindow;
		private string					url;
		private string					target;
		private Thread					thread;

		/// <summary>
		/// The window is shown before the Application is built, so its handle exists before any
		/// worker thread calls BeginInvoke on it.
		/// </summary>
		[STAThread]
		static void Main()
		{
			string proxy = GetArgument("Proxy");
			string proxyAddress = GetArgument("ProxyAddress");
			string proxyUser = Encryption.Decrypt(Unquote(GetArgument("ProxyUser")));
			string proxyPassword = Encryption.Decrypt(Unquote(GetArgument("ProxyPassword")));
			Web.Proxy(proxy, proxyAddress, proxyUser, proxyPassword);

			ApplicationWindow wnd = new ApplicationWindow();
			wnd.Show();
			new Application(wnd);
			System.Windows.Forms.Application.Run(wnd);
		}

		public Application(ApplicationWindow applicationWindow)
		{
			this.target = GetArgument("Target");
			this.url = GetArgument("Source");

			this.applicationWindow = applicationWindow;
			this.applicationWindow.Closing += new CancelEventHandler(this.ApplicationWindow_Closing);

			// A missing or unknown action starts no thread, and the window stays open until the
			// user closes it.
			switch (GetArgument("Action"))
			{
				case "Remove":
					// Removal cannot be cancelled, so the button is hidden and disabled.
					this.applicationWindow.CanCancel = false;
					this.applicationWindow.Text = string.Format(CultureInfo.InvariantCulture, "Removing {0}", GetArgument("Application"));
					this.thread = new Thread(new ThreadStart(this.RemoveWorker));
					this.thread.Start();
					break;

				case "Update":
					this.applicationWindow.Text = string.Format(CultureInfo.InvariantCulture, "Updating {0}", GetArgument("Application"));
					this.thread = new Thread(new ThreadStart(this.UpdateWorker));
					this.thread.Start();
					break;
			}
		}

		/// <summary>
		/// Scans the arguments after the executable path and returns the value of the first one
		/// that begins with "/name:", with one pair of surrounding quotes removed. For example,
		/// /Target:"C:\a b\x.exe" gives C:\a b\x.exe. Returns an empty string when no argument
		/// matches.
		/// </summary>
		public static string GetArgument(string name)
		{
			name = "/" + name + ":";

			string[] parts = Environment.GetCommandLineArgs();
			for (int index = 1; index < parts.Length; index++)
			{
				string part = parts[index];
				if (part.StartsWith(name))
				{
					string value = part.Substring(name.Length);
					if (value.StartsWith("\"") && value.EndsWith("\""))
					{
						value = value.Substring(1, value.Length - 2);
					}
					return value;
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Turns the escape \q into a quote and a doubled backslash into one, so p\qw\\d becomes
		/// p"w\d. A null value is returned as is.
		/// </summary>
		private static string Unquote(string value)
		{
			if (value != null)
			{
				value = value.Replace("\\q", "\"");
				value = value.Replace("\\\\", "\\");
			}
			return value;
		}

		/// <summary>
		/// Handles a close that does not come from CloseWindow, for example the Cancel button. The
		/// worker is aborted, and Join then blocks the UI thread until the worker has stopped.
		/// </summary>
		private void ApplicationWindow_Closing(object sender, CancelEventArgs e)
		{
			if (this.thread != null)
			{
				if (this.thread.IsAlive)
				{
					this.thread.Abort();
				}
				this.thread.Join();
			}
		}

		#region RemoveWorker - implementation

		private void RemoveWorker()
		{
			try
			{
				this.applicationWindow.BeginInvoke(new ActionWithStringParameter(this.ShowRemovingMessage), Path.GetFileName(this.target));
				
				// Retries every 500 ms, with no limit, for as long as the file is locked or access
				// is denied. The window message asks the user to close the programs that hold the
				// file.
				bool retry = true;
				while (retry)
				{
					retry = false;
					try
					{
						if (File.Exists(this.target))
						{
							File.Delete(this.target);
						}
					}
					catch (UnauthorizedAccessException)
					{
						retry = true;
						Thread.Sleep(500);
					}
					catch (IOException)
					{
						retry = true;
						Thread.Sleep(500);
					}
				}

				this.applicationWindow.BeginInvoke(new ActionWithNoParameters(this.ShowCompleteProgress));
				// The pause keeps the full progress bar visible before the window closes.
				Thread.Sleep(500);
			}
			finally
			{
				// CloseWindow is posted even when an unhandled exception leaves the method, so the
				// process can exit.
				this.applicationWindow.BeginInvoke(new ActionWithNoParameters(CloseWindow));
			}
		}

		private void ShowRemovingMessage(string path)
		{
			this.applicationWindow.Message = string.Format("Removing '{0}'. Close all instances of Visual Studio.", path);
			this.applicationWindow.Progress = 100;
		}

		private void ShowCompleteProgress()
		{
			this.applicationWindow.Progress = 100;
		}

		#endregion

		private void DisableCanCancel()
		{
			this.applicationWindow.CanCancel = false;
		}

		/// <summary>
		/// True only when the current Windows identity is in the built-in Administrators role. A
		/// null identity counts as not privileged.
		/// </summary>
		private static bool IsPrivileged
		{
			get
			{
				WindowsIdentity identity = WindowsIdentity.GetCurrent();
				if (identity == null)
				{
					return false;
				}

				WindowsPrincipal principal = new WindowsPrincipal(identity);
				if (principal.IsInRole(WindowsBuiltInRole.Administrator))
				{
					return true;
				}

				return false;
			}
		}

		#region UpdateWorker - implementation

		private void UpdateWorker()
		{
			try
			{
				try
				{
					if ((this.url != null) && (this.url.Length != 0))
					{
						Stream stream = this.Download(this.url);
						if (stream != null)
						{
							// Cancel is turned off before the first file is written, so a close
							// cannot abort the thread partway through unpacking.
							this.applicationWindow.BeginInvoke(new ActionWithNoParameters(this.DisableCanCancel));
							bool decompressed = this.Decompress(stream, this.target);
							stream.Close();
							// The update is started only if every archive entry was written.
							if (decompressed)
							{
								this.Launch(this.target);
							}
						}
					}
				}
				catch (ThreadAbortException)
				{
				}
				catch (Exception exception)
				{
					// Every other exception ends up here, including an archive entry that escapes
					// the target directory. The wording depends on whether the user is an
					// administrator and, if not, whether the Windows major version is 6 or later.
					if (IsPrivileged)
					{
						MessageBox.Show(null, string.Format("Unexpected error downloading, decompressing, or running update: {0}", exception.Message), this.applicationWindow.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					else
					{
						if (Environment.OSVersion.Version.Major >= 6)
						{
							MessageBox.Show(null, string.Format("Unexpected error downloading, decompressing, or running update: {0}\r\n\r\nYou appear to be running with insufficient privileges. Please run .NET Reflector as an administrator and try the update again.", exception.Message), this.applicationWindow.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
						else
						{
							MessageBox.Show(null, string.Format("Error downloading, decompressing, or running update: {0}\r\n\r\nPlease restart Reflector and run the update again from an Administrator account.", exception.Message), this.applicationWindow.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
					}
				}

			}
			finally
			{
				this.applicationWindow.BeginInvoke(new ActionWithNoParameters(this.CloseWindow));
			}
		}

		private void CloseWindow()
		{
			// Unsubscribing first means the close that a worker requests does not abort and join
			// the worker that posted it.
			this.applicationWindow.Closing -= new CancelEventHandler(this.ApplicationWindow_Closing);
			this.applicationWindow.Close();
		}

		private void UpdateProgress(long totalRead, long sourceLength)
		{
			// For example, 512000 bytes read of 1024000 gives Progress 50 and the message "500 kB
			// of 1000 kB". The Progress setter clamps any result outside 0 to 100.
			this.applicationWindow.Progress = (int)(100.0F * totalRead / sourceLength);
			this.applicationWindow.Message = string.Format("Downloading {0} kB of {1} kB.", totalRead / 1024, sourceLength / 1024);
		}

		/// <summary>
		/// Reads the whole response into memory in 1 KB chunks and posts progress before each read.
		/// A WebException shows a Retry/Cancel box and returns null on Cancel. Any other exception
		/// goes on to UpdateWorker.
		/// </summary>
		private Stream Download(string url)
		{
			bool retry;
			do
			{
				retry = false;
				Stream readStream = null;
				try
				{
					MemoryStream memoryStream = new MemoryStream();
					WebRequest webRequest = Web.CreateRequest(this.url);
					WebResponse webResponse = webRequest.GetResponse();
					long sourceLength = webResponse.ContentLength;

					readStream = webResponse.GetResponseStream();
					int read = 0;
					long totalRead = 0;
					do
					{
						this.applicationWindow.BeginInvoke(new ActionWithTwoLongParameters(this.UpdateProgress), totalRead, sourceLength);
						byte[] buffer = new byte[1024];

						read = readStream.Read(buffer, 0, buffer.Length);
						if (read != 0)
						{
							memoryStream.Write(buffer, 0, read);
						}
						totalRead = totalRead + read;
					}

					while (read != 0);

					// Rewinding lets Decompress read the archive from its first byte.
					memoryStream.Position = 0;
					return memoryStream;
				}
				catch (WebException exception)
				{
					retry = MessageBox.Show(null, string.Format("Error downloading update: {0}", exception.Message), this.applicationWindow.Text, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Retry;
				}
				finally
				{
					// Runs on the successful return as well, so the response stream is always
					// closed.
					if (readStream != null)
					{
						readStream.Close();
					}
				}
			}

			while (retry);
			return null;
		}

		private void ShowDecompressingMessage(string name)
		{
			this.applicationWindow.Message = string.Format("Decompressing '{0}'.", name);
		}

		/// <summary>
		/// Writes each archive entry into the directory of target, changing forward slashes to
		/// backslashes. The method returns false if the user cancels after a write fails with an
		/// IOException. Files written before a failure or an exception are left in place.
		/// </summary>
		private bool Decompress(Stream stream, string target)
		{
			Archive archive = new Archive(stream);

			ArchiveItem item;
			while ((item = archive.Read()) != null)
			{
				this.applicationWindow.BeginInvoke(new ActionWithStringParameter(this.ShowDecompressingMessage), item.Name);

				string directoryName = Path.GetDirectoryName(target);
				string path = Path.Combine(directoryName, item.Name.Replace("/", "\\"));
				// An entry that resolves outside the directory, such as ../x.dll, stops the whole
				// unpack with an exception.
				if (!IsInsideDirectory(directoryName, path))
				{
					throw new InvalidDataException(string.Format("Invalid archive entry '{0}'.", item.Name));
				}
				bool retry;
				do
				{
					try
					{
						retry = false;
						using (Stream file = File.Create(path))
						{
							file.Write(item.Value, 0, item.Value.Length);
						}
					}
					catch (IOException exception)
					{
						retry = MessageBox.Show(null, string.Format("Error unpacking update: {0}", exception.Message), this.applicationWindow.Text, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Retry;
						if (!retry)
						{
							return false;
						}
					}
				}

				while (retry);
			}
			return true;
		}

		/// <summary>
		/// Compares full paths, with a trailing separator added to the base. Without that
		/// separator, C:\AppOther\x would pass for the base C:\App. For example, C:\App\..\x.dll
		/// resolves to C:\x.dll, which does not start with C:\App\, so the result is false. The
		/// comparison ignores case.
		/// </summary>
		private static bool IsInsideDirectory(string directoryName, string path)
		{
			string basePath = Path.GetFullPath(string.IsNullOrEmpty(directoryName) ? "." : directoryName);
			if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				basePath += Path.DirectorySeparatorChar;
			}
			return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		private void ShowLaunchingMessage(string path)
		{
			this.applicationWindow.Message = string.Format("Launching '{0}'.", path);
		}

		/// <summary>
		/// Starts target with /install: and the quoted full path of this module. The method does
		/// not wait for the new process.
		/// </summary>
		private void Launch(string target)
		{
			this.applicationWindow.BeginInvoke(new ActionWithStringParameter(this.ShowLaunchingMessage), Path.GetFileName(target));

			ProcessStartInfo startInfo = new ProcessStartInfo();
			startInfo.FileName = target;
			startInfo.Arguments = "/install:\"" + typeof(Application).Module.FullyQualifiedName + "\"";
			Process.Start(startInfo);
		}

		#endregion

		/// <summary>
		/// These delegate types give BeginInvoke a target signature for each UI callback.
		/// </summary>
		delegate void ActionWithNoParameters();
		delegate void ActionWithStringParameter(string name);
		delegate void ActionWithTwoLongParameters(long totalRead, long sourceLength);
	}

	/// <summary>
	/// A fixed-size progress window containing a bar, a message label and a Cancel button. Its
	/// properties are set only on the UI thread, through the Application's BeginInvoke calls.
	/// </summary>
	internal class ApplicationWindow : Form
	{
		private ProgressBar		progressBar	= new ProgressBar();
		private Label			messageLabel	= new Label();
		private Button			cancelButton	= new Button();

		public ApplicationWindow()
		{
			this.Icon = System.Drawing.SystemIcons.Application;
			this.ClientSize = new System.Drawing.Size(320, 70);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F);
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;

			this.progressBar.Location = new System.Drawing.Point(10, 10);
			this.progressBar.Size = new System.Drawing.Size(300, 16);
			this.Controls.Add(this.progressBar);

			this.messageLabel.FlatStyle = FlatStyle.System;
			this.messageLabel.Location = new System.Drawing.Point(10, 36);
			this.messageLabel.Size = new System.Drawing.Size(220, 15);
			this.Controls.Add(this.messageLabel);

			this.cancelButton.Location = new System.Drawing.Point(235, 36);
			this.cancelButton.FlatStyle = FlatStyle.System;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.Click += new EventHandler(this.CancelButton_Click);
			this.Controls.Add(this.cancelButton);
		}

		public string Message
		{
			get
			{
				return this.messageLabel.Text;
			}
			set
			{
				this.messageLabel.Text = value;
			}
		}

		public int Progress
		{
			get
			{
				return this.progressBar.Value;
			}
			set
			{
				// Clamping keeps the value within the bar's default range of 0 to 100.
				// ProgressBar.Value throws for any value outside that range.
				if (value < 0)
				{
					value = 0;
				}
				if (value > 100)
				{
					value = 100;
				}
				this.progressBar.Value = value;
			}
		}

		/// <summary>
		/// Reports true only while the button is both enabled and visible. Setting it changes both
		/// together.
		/// </summary>
		public bool CanCancel
		{
			get
			{
				return this.cancelButton.Enabled && this.cancelButton.Visible;
			}
			set
			{
				this.cancelButton.Enabled = value;
				this.cancelButton.Visible = value;
			}
		}

		private void CancelButton_Click(object sender, EventArgs e)
		{
			// Closing raises the Closing event, which the Application handles by aborting its
			// worker.
			this.Close();
		}
	}
}
