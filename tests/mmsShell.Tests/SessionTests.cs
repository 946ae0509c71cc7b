using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Modular.EmbeddedAdministration.Implementation.Connectivity;
using Modular.EmbeddedAdministration.Stubs;
using Xunit;

// The shell's tests swap the console, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Modular.EmbeddedAdministration.Tests
{
	/// <summary>
	/// Runs the shell through its entry point, and the connector as another program calls it,
	/// against the stand-in service started for each test.
	/// </summary>
	public class SessionTests : IDisposable
	{
		private const string Greeting = "Administration service stand-in\r\nListening on 127.0.0.1:{0}\r\nSign in with PIN <code>\r\n";

		/// <summary>
		/// Port 0 makes the listener take a free port, read back through PortNumber, so tests never
		/// depend on a fixed port.
		/// </summary>
		private readonly AdminService _service = new AdminService(0, "4711");

		public SessionTests()
		{
			// Run blocks in AcceptTcpClient until Stop closes the listener, so it needs a thread
			// of its own; as a background thread it cannot keep the test process alive.
			new Thread(_service.Run) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			_service.Stop();
		}

		#region Shell

		[Theory]
		[InlineData("/?")]
		[InlineData("/help")]
		public void Help_PrintsUsageAndConnectsToNothing(string argument)
		{
			// A valid port and PIN are passed as well, so the missing prompt shows that help stops
			// before any connection is made.
			string output = RunShell("", argument, "/p=" + _service.PortNumber, "/x=4711");

			Assert.StartsWith("mmsShell.exe [/? | /help] [/hostname=<hostname>]", output);
			Assert.DoesNotContain("> ", output);
		}

		[Fact]
		public void ShortForms_RunCmdletsUntilQuit()
		{
			string output = RunShell("echo a b\n\nsum 2 3\nquit\n", "/h=localhost", "/p=" + _service.PortNumber, "/x=4711");

			// Each input line gets a "> " prompt before its output, the blank line included, and
			// the final "> " is the prompt at which quit ends the session.
			Assert.Equal(string.Format(Greeting, _service.PortNumber) + string.Join(Environment.NewLine, "> a b", "> ", "> 5", "> ", ""), output);
		}

		[Fact]
		public void LongForms_EndOfInputEndsSession()
		{
			string output = RunShell("echo /mode=fast x", "/hostname=localhost", "/port=" + _service.PortNumber, "/pin=4711");

			Assert.StartsWith(string.Format(Greeting, _service.PortNumber), output);
			Assert.Contains("> mode=fast\r\nx", output);
		}

		[Fact]
		public void WrongPin_PrintsIncorrectPinCode()
		{
			string output = RunShell("", "/port=" + _service.PortNumber, "/pin=123");

			Assert.Equal("Error: Connection error. Incorrect pin code.", output.Trim());
		}

		[Fact]
		public void PortNotANumber_PrintsError()
		{
			string output = RunShell("", "/port=abc");

			// The shell prints the message of the failed number parse after "Error: ".
			Assert.StartsWith("Error: Input string was not in a correct format", output);
		}

		[Fact]
		public void NoServiceAtPort_PrintsError()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			// Stopping the listener leaves a port number that nothing listens on, so connecting to
			// it fails.
			listener.Stop();

			string output = RunShell("", "/port=" + port);

			Assert.StartsWith("Error: ", output);
			Assert.DoesNotContain("> ", output);
		}

		#endregion

		#region Connector

		[Fact]
		public void Connector_SendsCommandsUntilDisconnected()
		{
			using (RemoteServiceConnector connector = new RemoteServiceConnector())
			{
				IEmbeddedAdministrationConnector client = connector;
				client.PortNumber = _service.PortNumber;
				client.PinCode = "4711";
				client.Connect();

				Assert.True(client.IsConnected);
				Assert.Equal(string.Format(Greeting, _service.PortNumber), client.WelcomeMessage);
				// Reply lines come back joined with CRLF and no trailing line break.
				Assert.Equal("echo\r\nsum", client.ListCmdlets());
				Assert.Equal("echo [/key=value ...] [word ...]", client.GetCmdletHelp("echo"));
				Assert.Equal("Prints each /key=value parameter on a line, then the other words.", client.GetCmdletInfo("echo"));
				Assert.Equal("mode=fast\r\nx", client.ExecuteCmdlet("echo", new Dictionary<string, string> { { "mode", "fast" } }, new List<string> { "x" }));

				client.Disconnect();

				Assert.False(client.IsConnected);
				// Once disconnected, queries return null instead of throwing.
				Assert.Null(client.ListCmdlets());
			}
		}

		[Fact]
		public void Connector_ReadsReplySplitAcrossPackets()
		{
			int port = ServeOnce((reader, writer) =>
			{
				// Three lines stand in for the greeting, then the script answers the PIN with OK.
				writer.Write("a\r\nb\r\nc\r\n");
				reader.ReadLine();
				writer.Write("OK\r\n");
				reader.ReadLine();
				writer.Write("echo\r\n");
				Thread.Sleep(50);
				writer.Write("sum\r\n");
				reader.ReadLine();
			});
			using (RemoteServiceConnector connector = new RemoteServiceConnector { PortNumber = port })
			{
				connector.Connect();

				Assert.Equal("echo\r\nsum", connector.ListCmdlets());
			}
		}

		[Fact]
		public void Connector_ServiceClosingAfterPin_ThrowsIOException()
		{
			int port = ServeOnce((reader, writer) =>
			{
				writer.Write("a\r\nb\r\nc\r\n");
				// The script reads the PIN line and closes without answering, and the connector
				// reports this as an incorrect pin code.
				reader.ReadLine();
			});
			using (RemoteServiceConnector connector = new RemoteServiceConnector { PortNumber = port })
			{
				Assert.Equal("Connection error. Incorrect pin code.", Assert.Throws<IOException>(() => connector.Connect()).Message);
				Assert.False(connector.IsConnected);
			}
		}

		#endregion

		/// <summary>
		/// Serves one client on a free port with the given script, for replies the stand-in never gives.
		/// </summary>
		private static int ServeOnce(Action<StreamReader, StreamWriter> script)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			new Thread(() =>
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					// AutoFlush sends each Write at once, so the pause in a script really splits
					// the data.
					script(new StreamReader(client.GetStream()), new StreamWriter(client.GetStream()) { AutoFlush = true });
				}
				// Each listener serves exactly one client and is then closed.
				listener.Stop();
			}) { IsBackground = true }.Start();
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		private static string RunShell(string input, params string[] args)
		{
			TextReader stdin = Console.In;
			TextWriter stdout = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetIn(new StringReader(input));
			Console.SetOut(output);
			try
			{
				// Invoking the entry point runs the shell in this process, with the swapped
				// console as its standard input and output.
				typeof(RemoteServiceConnector).Assembly.EntryPoint.Invoke(null, new object[] { args });
			}
			finally
			{
				// Restored in finally so a failing run does not leave later tests writing into
				// this StringWriter.
				Console.SetIn(stdin);
				Console.SetOut(stdout);
			}
			return output.ToString();
		}
	}
}
