// Stand-in for the device's administration service, which these machines lack: a small line-based
// server on loopback that speaks the connector's protocol and offers two cmdlets, echo and sum.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Modular.EmbeddedAdministration.Stubs
{
	/// <summary>
	/// Serves one client after another on 127.0.0.1; every reply goes out in a single Write, each of
	/// its lines ending in CRLF.
	/// </summary>
	public class AdminService
	{
		private static readonly Dictionary<string, string[]> Cmdlets = new Dictionary<string, string[]>
		{
			// Name, then its usage line and its one-line description
			{ "echo", new string[] { "echo [/key=value ...] [word ...]", "Prints each /key=value parameter on a line, then the other words." } },
			{ "sum", new string[] { "sum number ...", "Prints the sum of its integer arguments." } },
		};

		private readonly TcpListener _listener;
		private readonly string _pinCode;

		#region Public members

		/// <summary>
		/// Starts listening; port 0 takes a free port, which PortNumber then gives.
		/// </summary>
		public AdminService(int portNumber, string pinCode)
		{
			_pinCode = pinCode;
			_listener = new TcpListener(IPAddress.Loopback, portNumber);
			_listener.Start();
		}

		public int PortNumber
		{
			get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
		}

		/// <summary>
		/// Serves clients one after another until Stop is called.
		/// </summary>
		public void Run()
		{
			try
			{
				while (true)
				{
					using (TcpClient client = _listener.AcceptTcpClient())
					{
						try
						{
							Serve(client.GetStream());
						}
						catch (IOException)
						{
							// The client went away; serve the next one
						}
					}
				}
			}
			catch (SocketException)
			{
				// Stopped
			}
			catch (ObjectDisposedException)
			{
				// Stopped
			}
		}

		public void Stop()
		{
			_listener.Stop();
		}

		#endregion

		#region Private methods

		private void Serve(NetworkStream stream)
		{
			StreamReader reader = new StreamReader(stream);
			Reply(stream, "Administration service stand-in", "Listening on 127.0.0.1:" + PortNumber, "Sign in with PIN <code>");

			string line;
			while ((line = reader.ReadLine()) != null)
			{
				List<string> words = new List<string>(line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
				string command = words.Count > 0 ? words[0].ToUpperInvariant() : "";
				string name = words.Count > 1 ? words[1] : "";
				words.RemoveRange(0, Math.Min(2, words.Count));

				if (command == "QUIT")
				{
					Reply(stream, "Bye");
					return;
				}
				Reply(stream, Answer(command, name, words).ToArray());
			}
		}

		private List<string> Answer(string command, string name, List<string> arguments)
		{
			if (command == "PIN")
			{
				return new List<string> { name == _pinCode ? "OK" : "Error: incorrect pin code" };
			}
			if (command == "LIST")
			{
				return new List<string>(Cmdlets.Keys);
			}
			if (command != "HELP" && command != "INFO" && command != "EXEC")
			{
				return new List<string> { "Error: unknown command " + command };
			}
			if (!Cmdlets.ContainsKey(name))
			{
				return new List<string> { "Error: unknown cmdlet " + name };
			}
			if (command == "HELP")
			{
				return new List<string> { Cmdlets[name][0] };
			}
			if (command == "INFO")
			{
				return new List<string> { Cmdlets[name][1] };
			}
			return name == "echo" ? Echo(arguments) : Sum(arguments);
		}

		private static List<string> Echo(List<string> arguments)
		{
			List<string> lines = new List<string>();
			List<string> words = new List<string>();
			foreach (string argument in arguments)
			{
				if (argument.StartsWith("/") && argument.Contains("="))
				{
					lines.Add(argument.Substring(1));
				}
				else
				{
					words.Add(argument);
				}
			}
			lines.Add(string.Join(" ", words));
			return lines;
		}

		private static List<string> Sum(List<string> arguments)
		{
			long sum = 0;
			foreach (string argument in arguments)
			{
				long number;
				if (!long.TryParse(argument, out number))
				{
					return new List<string> { "Error: not an integer: " + argument };
				}
				sum += number;
			}
			return new List<string> { sum.ToString() };
		}

		private static void Reply(NetworkStream stream, params string[] lines)
		{
			byte[] data = Encoding.UTF8.GetBytes(string.Join("\r\n", lines) + "\r\n");
			stream.Write(data, 0, data.Length);
		}

		private static void Main(string[] args)
		{
			AdminService service = new AdminService(args.Length > 0 ? int.Parse(args[0]) : 9998, args.Length > 1 ? args[1] : "123");
			Console.Out.WriteLine("Administration service stand-in listening on 127.0.0.1:{0}", service.PortNumber);
			service.Run();
		}

		#endregion
	}
}
