/*
 * Runs the built executable as a separate process with /Name:value arguments and checks what it
 * leaves on disk. A background thread on a loopback TcpListener acts as the update server, or as a
 * Basic-authenticating proxy, and returns a ZIP built in memory. The update tests compile a small
 * App.exe that records its arguments, then wait for that record to appear.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

namespace Reflector
{
	public class ApplicationTest
	{
		[Fact]
		public void RemoveDeletesTarget()
		{
			string target = Path.GetTempFileName();
			// Path.GetTempFileName creates the file, so its absence after the run shows it was
			// deleted.
			Assert.Equal(0, Run("/Action:Remove", "/Target:" + target, "/Application:Test"));
			Assert.False(File.Exists(target));
		}

		[Fact]
		public void UpdateUnpacksAndLaunchesTarget()
		{
			AssertUpdate(null, "/Source:http://{0}/update.zip");
		}

		[Fact]
		public void UpdateThroughProxyAnswersChallenge()
		{
			// The header is the Base64 of "user:pass word", which the fake proxy matches exactly.
			// The source host is reached only through the proxy address that fills {0}. Encrypting
			// the password also keeps its space off the command line.
			AssertUpdate("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:pass word")), "/Source:http://updates.invalid/update.zip", "/Proxy:Custom", "/ProxyAddress:{0}", "/ProxyUser:" + Encrypt("user"), "/ProxyPassword:" + Encrypt("pass word"));
		}

		[Fact]
		public void UpdateRefusesEntryOutsideTarget()
		{
			string folder = CreateFolder();
			MemoryStream stream = new MemoryStream();
			using (ZipArchive zipArchive = new ZipArchive(stream, ZipArchiveMode.Create, true))
			{
				// The entry name climbs one level out of the target folder, to a file beside it
				// named after the folder, which the final assertion checks was never written.
				zipArchive.CreateEntry("../" + Path.GetFileName(folder) + ".txt");
			}
			TcpListener listener = Serve(stream.ToArray(), null);
			using (Process process = Start("/Action:Update", "/Source:http://" + listener.LocalEndpoint + "/update.zip", "/Target:" + Path.Combine(folder, "App.exe"), "/Application:Test"))
			{
				// The error's message box keeps the window open; a crash would end it.
				Assert.False(process.WaitForExit(5000));
				process.Kill();
			}
			listener.Stop();
			Assert.False(File.Exists(folder + ".txt"));
		}

		private static Process Start(params string[] arguments)
		{
			// Arguments are joined with single spaces and no quoting, so a value containing a
			// space would split into two arguments.
			return Process.Start(typeof(Application).Assembly.Location, string.Join(" ", arguments));
		}

		private static int Run(params string[] arguments)
		{
			using (Process process = Start(arguments))
			{
				// Fails the test if the process runs past 60 seconds; ExitCode is read only after
				// the process has exited.
				Assert.True(process.WaitForExit(60000));
				return process.ExitCode;
			}
		}

		private static string CreateFolder()
		{
			// A new GUID gives each call its own empty folder.
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
		}

		private static string Encrypt(string value)
		{
			// Mirrors Encryption.Decrypt in reverse, using UTF-8, DPAPI for the current user and
			// Base64, so the process under test can read the value back under the same account.
			return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
		}

		// Serves the ZIP on 127.0.0.1; with an authorization, as a proxy that answers 407 to requests without it.
		private static TcpListener Serve(byte[] zip, string authorization)
		{
			// Port 0 lets the system pick a free port; LocalEndpoint then gives the host and port
			// to put into URLs.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Thread thread = new Thread(delegate()
			{
				try
				{
					// The loop serves one connection at a time until Stop makes AcceptTcpClient
					// throw, and the empty catch then ends the thread.
					while (true)
					{
						using (TcpClient client = listener.AcceptTcpClient())
						{
							StreamReader reader = new StreamReader(client.GetStream());
							bool authorized = (authorization == null);
							string line;
							// Reads request headers up to the blank line; one exact
							// Proxy-Authorization match authorizes the request.
							while ((line = reader.ReadLine()).Length != 0)
							{
								authorized |= (line == "Proxy-Authorization: " + authorization);
							}
							// An unauthorized request gets a 407 with a Basic challenge and an
							// empty body, so the client has to retry with credentials.
							string header = authorized ? "200 OK\r\nContent-Length: " + zip.Length : "407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"\r\nContent-Length: 0";
							byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 " + header + "\r\nConnection: close\r\n\r\n");
							client.GetStream().Write(response, 0, response.Length);
							client.GetStream().Write(zip, 0, authorized ? zip.Length : 0);
						}
					}
				}
				catch (Exception)
				{
				}
			});
			// As a background thread, it cannot keep the test process alive after the tests
			// finish.
			thread.IsBackground = true;
			thread.Start();
			return listener;
		}

		// Updates a new folder from a ZIP holding App.exe, which writes its arguments to arguments.txt beside it, a directory entry and data.txt.
		private static void AssertUpdate(string authorization, params string[] arguments)
		{
			string folder = CreateFolder();
			CompilerParameters parameters = new CompilerParameters();
			parameters.GenerateExecutable = true;
			parameters.OutputAssembly = Path.Combine(CreateFolder(), "App.exe");
			// The compiled App writes its space-joined arguments to arguments.txt in the directory
			// it runs from.
			CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, "class App { static void Main(string[] args) { System.IO.File.WriteAllText(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, \"arguments.txt\"), string.Join(\" \", args)); } }");
			Assert.Empty(results.Errors);

			MemoryStream stream = new MemoryStream();
			using (ZipArchive zipArchive = new ZipArchive(stream, ZipArchiveMode.Create, true))
			{
				zipArchive.CreateEntryFromFile(parameters.OutputAssembly, "App.exe");
				// The directory entry and data.txt check that folders are skipped and plain files
				// are written out.
				zipArchive.CreateEntry("docs/");
				using (StreamWriter writer = new StreamWriter(zipArchive.CreateEntry("data.txt").Open()))
				{
					writer.Write("data");
				}
			}

			TcpListener listener = Serve(stream.ToArray(), authorization);
			Assert.Equal(0, Run("/Action:Update", string.Format(string.Join(" ", arguments), listener.LocalEndpoint), "/Target:" + Path.Combine(folder, "App.exe"), "/Application:Test"));
			listener.Stop();

			string argumentsFile = Path.Combine(folder, "arguments.txt");
			// Polls up to 100 times at 200 ms each, about 20 seconds, because App.exe may still be
			// running after the updater exits.
			for (int index = 0; (index < 100) && !File.Exists(argumentsFile); index++)
			{
				Thread.Sleep(200);
			}
			Assert.Equal("data", File.ReadAllText(Path.Combine(folder, "data.txt")));
			// The launched App.exe should receive /install: followed by the updater's own path.
			Assert.Equal("/install:" + typeof(Application).Assembly.Location, File.ReadAllText(argumentsFile));
		}
	}
}
