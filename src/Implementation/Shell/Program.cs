/*
 * Runs an interactive console shell against a remote administration service. Command-line switches
 * configure the connector, then the shell connects, prints the server's welcome text, and sends
 * each line typed on standard input as a cmdlet until quit, exit or end of input. The connector
 * must be configured before Connect is called. Disconnect sits in a finally block, so the
 * connection is closed even when the loop throws. With the help switch, no connection is made at
 * all.
 */
using System;
using System.Collections.Generic;

namespace Modular.EmbeddedAdministration.Implementation.Shell
{
	internal class Program
	{
		private IEmbeddedAdministrationConnector _serviceConnector;

		private bool _showHelp = false;

		/// <summary>
		/// The whole session runs inside this constructor, so constructing a Program is the entire
		/// run.
		/// </summary>
		private Program(string[] args)
		{
			// Create service connector
			_serviceConnector = new Implementation.Connectivity.RemoteServiceConnector();

			// Parse command line
			ProcessCmdArguments(args);

			// Handle command line parameters
			if (_showHelp)
			{
				PrintHelp();
			}
			else
			{
				// Connect to server
				_serviceConnector.Connect();

				try
				{
					// Print welcome message
					Console.Out.Write(_serviceConnector.WelcomeMessage);

					// Execute interactive mode
					ExecuteInteractiveMode();
				}
				finally
				{
					// Close connection
					_serviceConnector.Disconnect();
				}
			}
		}

		private void PrintHelp()
		{
			Console.Out.WriteLine("mmsShell.exe [/? | /help] [/hostname=<hostname>] [/port=<port number>] [/pin=<pin code>]");
			Console.Out.WriteLine();
			Console.Out.WriteLine("Description: Opens administration command shell for a specified device");
			Console.Out.WriteLine();
			Console.Out.WriteLine("Parameters:");
			Console.Out.WriteLine("    ? | help - Show this help");
			Console.Out.WriteLine("    hostname - The name of the host where command shall be executed. Default: localhost");
			Console.Out.WriteLine("    port     - The server port number. Default: 9998");
			Console.Out.WriteLine("    pin      - Pin code to connect to the device");
		}

		/// <summary>
		/// Switches match by case-insensitive prefix; a later switch overrides an earlier one and
		/// unknown arguments are ignored. For example, "/port=9000" becomes Substring(6) = "9000".
		/// A non-numeric port makes int.Parse throw, which Main reports.
		/// </summary>
		private void ProcessCmdArguments(string[] args)
		{
			for (int i = 0; i < args.Length; i++)
			{
				string argument = args[i];

				if (argument.StartsWith("/HOSTNAME=", StringComparison.InvariantCultureIgnoreCase))
				{
					_serviceConnector.HostName = argument.Substring(10);
				}
				else if (argument.StartsWith("/H=", StringComparison.InvariantCultureIgnoreCase))
				{
					_serviceConnector.HostName = argument.Substring(3);
				}
				else if (argument.StartsWith("/PORT=", StringComparison.InvariantCultureIgnoreCase))
				{
					_serviceConnector.PortNumber = int.Parse(argument.Substring(6));
				}
				else if (argument.StartsWith("/P=", StringComparison.InvariantCultureIgnoreCase))
				{
					_serviceConnector.PortNumber = int.Parse(argument.Substring(3));
				}
				else if (argument.StartsWith("/PIN=", StringComparison.InvariantCultureIgnoreCase))
				{
					_serviceConnector.PinCode = argument.Substring(5);
				}
				else if (argument.StartsWith("/X=", StringComparison.InvariantCultureIgnoreCase))
				{
					_serviceConnector.PinCode = argument.Substring(3);
				}
				else if (argument.StartsWith("/?", StringComparison.InvariantCultureIgnoreCase))
				{
					_showHelp = true;
				}
				else if (argument.StartsWith("/help", StringComparison.InvariantCultureIgnoreCase))
				{
					_showHelp = true;
				}
			}
		}
		
		/// <summary>
		/// An IOException means the connection is unusable and ends the session, while any other
		/// exception is printed and the prompt returns.
		/// </summary>
		private void ExecuteInteractiveMode()
		{
			bool exit = false;
			while (!exit)
			{
				try
				{
					Console.Out.Write("> ");
					string[] cmdArgs = ReadRequest();
					Console.Out.WriteLine(ExecuteCommand(cmdArgs, out exit));
				}
				catch (System.IO.IOException e)
				{
					Console.Out.WriteLine("Error: {0}", e.Message);
					Console.Out.WriteLine("Connection closed by remote host");
					exit = true;
				}
				catch (Exception e)
				{
					Console.Out.WriteLine("Error: {0}", e.Message);
				}
			}
		}

		private string[] ReadRequest()
		{
			// Read command line
			string line = Console.In.ReadLine();

			// End of input ends the session
			if (line == null)
			{
				// Returning "exit" makes end of input, such as piped input running out, end the
				// session the same way as typing exit.
				return new string[] { "exit" };
			}
			
			// Split line by arguments
			string[] args = line.Split(' ');
			// Split gives empty strings for repeated spaces, and they are dropped here, so "  list
			// a" yields ["list", "a"] and a blank line yields an empty array.
			List<string> nonEmptyArgs = new List<string>();
			foreach (string arg in args)
			{
				if (!string.IsNullOrEmpty(arg))
				{
					nonEmptyArgs.Add(arg);
				}
			}

			return nonEmptyArgs.ToArray();
		}

		/// <summary>
		/// The first word is the cmdlet name and the rest are its arguments, so ["Get", "x"] calls
		/// ExecuteCmdlet("Get", ["x"]). Quit, exit and an empty array return "", which the loop
		/// prints as a blank line.
		/// </summary>
		private string ExecuteCommand(string[] cmdArguments, out bool exit)
		{
			exit = false;
			
			// Check for exit command
			if (cmdArguments.Length > 0 && cmdArguments[0].Equals("quit", StringComparison.InvariantCultureIgnoreCase))
			{
				exit = true;
			}
			// Check for exit command
			else if (cmdArguments.Length > 0 && cmdArguments[0].Equals("exit", StringComparison.InvariantCultureIgnoreCase))
			{
				exit = true;
			}
			// Execute cmdlet
			else if (cmdArguments.Length > 0)
			{
				IList<string> cmdArgs = new List<string>(cmdArguments);
				cmdArgs.RemoveAt(0);
				return _serviceConnector.ExecuteCmdlet(cmdArguments[0], cmdArgs);
			}

			return "";
		}

		private static void Main(string[] args)
		{
			// This catches connection failures and a wrong pin from the constructor, and prints
			// them instead of crashing.
			try
			{
				new Program(args);
			}
			catch (Exception e)
			{
				Console.Out.WriteLine("Error: {0}", e.Message);
			}
		}
	}
}
