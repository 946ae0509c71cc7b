using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Modular.EmbeddedAdministration.Implementation.Connectivity
{
	/// <summary>
	/// Line-based text client for the administration service; every command is one line and every
	/// reply is read back before the next command is sent.
	/// </summary>
	public class RemoteServiceConnector : IEmbeddedAdministrationConnector, IDisposable
	{
		private string _hostName = "localhost";
		private int _portNumber = 9998;
		private string _pinCode = "123";

		private TcpClient _tcpClient = null;
		private NetworkStream _stream = null;
		private TextReader _reader = null;
		private TextWriter _writer = null;
		private string _welcomeMessage = null;

		#region Public properties

		public string HostName
		{
			get { return _hostName; }
			set { _hostName = value; }
		}

		public int PortNumber
		{
			get { return _portNumber; }
			set { _portNumber = value; }
		}

		public string PinCode
		{
			get { return _pinCode; }
			set { _pinCode = value; }
		}

		public string WelcomeMessage
		{
			get { return _welcomeMessage; }
		}

		public bool IsConnected
		{
			get
			{
				return _tcpClient != null && _tcpClient.Client.Connected;
			}
		}

		#endregion

		#region Public methods

		public void Connect()
		{
			// Reconnecting first closes the old session, including its QUIT exchange.
			if (_tcpClient != null)
			{
				// Client is already connected
				Disconnect();
			}

			// Create new client
			_tcpClient = new TcpClient();
			_tcpClient.Connect(_hostName, _portNumber);

			_stream = _tcpClient.GetStream();

			_reader = new StreamReader(_stream);
			_writer = new StreamWriter(_stream);

			// Read welcome message
			ReadWelcomeMessage();

			// Authenticate client
			if (!Authenticate())
			{
				Disconnect();
				throw new IOException("Connection error. Incorrect pin code.");
			}
		}

		private void ReadWelcomeMessage()
		{
			// The greeting is always exactly three lines, each re-terminated with CRLF; a shorter
			// greeting leaves this blocked on ReadLine.
			_welcomeMessage =
				_reader.ReadLine() + "\r\n" +
				_reader.ReadLine() + "\r\n" +
				_reader.ReadLine() + "\r\n";
		}

		private bool Authenticate()
		{
			string response = ExecuteCommand(string.Format("PIN {0}", _pinCode));
			// Any reply not starting with "Error" (case-insensitive) counts as success, including
			// an empty reply; no reply at all (the connection closed) counts as failure.
			return response != null && !response.StartsWith("Error", StringComparison.InvariantCultureIgnoreCase);
		}

		public void Disconnect()
		{
			if (_tcpClient != null)
			{
				// QUIT is sent before closing so the service ends the session itself; its reply is
				// read and discarded.
				ExecuteCommand("QUIT");
				
				_tcpClient.Close();
				_tcpClient = null;
				_stream = null;
				_reader = null;
				_writer = null;
			}
		}

		/// <summary>
		/// Execute command
		/// </summary>
		/// <param name="name">Command name</param>
		/// <param name="cmdArguments">List of command arguments</param>
		/// <returns>Command output</returns>
		public string ExecuteCmdlet(string name, IList<string> cmdArguments)
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("EXEC ");
			sb.Append(name);

			foreach (string cmdArgument in cmdArguments)
			{
				sb.Append(" ");
				sb.Append(cmdArgument);
			}

			return ExecuteCommand(sb.ToString());
		}

		/// <summary>
		/// Execute cmdlet
		/// </summary>
		/// <param name="name">Cmdlet name</param>
		/// <param name="parameters">Cmdlet parameters</param>
		/// <param name="values">Cmdlet values</param>
		/// <returns>Cmdlet output</returns>
		public string ExecuteCmdlet(string name, IDictionary<string, string> parameters, IList<string> values)
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("EXEC ");
			sb.Append(name);
			foreach (string parameterName in parameters.Keys)
			{
				// Each parameter becomes " /name=value"; for example {"mode":"fast"} gives "EXEC
				// run /mode=fast". Values are not quoted, so spaces split them on the wire.
				sb.Append(string.Format(" /{0}={1}", parameterName, parameters[parameterName]));
			}
			foreach (string value in values)
			{
				sb.Append(" ");
				sb.Append(value);
			}

			return ExecuteCommand(sb.ToString());
		}

		/// <summary>
		/// List cmdlets
		/// </summary>
		/// <returns>List of cmdlets</returns>
		public string ListCmdlets()
		{
			return ExecuteCommand("LIST");
		}

		/// <summary>
		/// Get cmdlet help
		/// </summary>
		public string GetCmdletHelp(string name)
		{
			return ExecuteCommand(string.Format("HELP {0}", name));
		}

		/// <summary>
		/// Get cmdlet info
		/// </summary>
		public string GetCmdletInfo(string name)
		{
			return ExecuteCommand(string.Format("INFO {0}", name));
		}

		#endregion

		#region IDisposable methods

		public void Dispose()
		{
			Disconnect();
		}

		#endregion

		#region Private methods

		private string ExecuteCommand(string command)
		{
			// Returns null rather than throwing when there is no live socket, so callers such as
			// Authenticate must expect null.
			if(IsConnected == false)
			{
				return null;
			}

			// Send command
			_writer.WriteLine(command);
			_writer.Flush();

			// Read response
			string response = _reader.ReadLine();
			// Peek only sees data already buffered, so the socket is also polled: the reply ends
			// once no more of it arrives within a quarter of a second.
			while (_reader.Peek() >= 0 || _tcpClient.Client.Poll(250000, SelectMode.SelectRead) && _stream.DataAvailable)
			{
				response += "\r\n" + _reader.ReadLine();
			}

			return response;
		}

		#endregion
	}
}
