using System.Collections.Generic;

namespace Modular.EmbeddedAdministration
{
	/// <summary>
	/// Connection contract for an administration service; commands need a prior successful Connect.
	/// </summary>
	public interface IEmbeddedAdministrationConnector
	{
		#region Properties

		string HostName { get; set; }

		int PortNumber { get; set; }

		string PinCode { get; set; }

		/// <summary>
		/// True only while a client exists and its socket reports connected.
		/// </summary>
		bool IsConnected { get; }

		/// <summary>
		/// Greeting captured during Connect; null before the first connection.
		/// </summary>
		string WelcomeMessage { get; }

		#endregion

		#region Methods

		/// <summary>
		/// Opens the connection, reads the greeting and signs in with PinCode; throws IOException
		/// if the PIN is rejected.
		/// </summary>
		void Connect();

		void Disconnect();

		/// <summary>
		/// Execute cmdlet
		/// </summary>
		/// <param name="name">Cmdlet name</param>
		/// <param name="cmdArguments">List of cmdlet arguments</param>
		/// <returns>Cmdlet output</returns>
		string ExecuteCmdlet(string name, IList<string> cmdArguments);

		/// <summary>
		/// Execute cmdlet
		/// </summary>
		/// <param name="name">Cmdlet name</param>
		/// <param name="parameters">Cmdlet parameters</param>
		/// <param name="values">Cmdlet values</param>
		/// <returns>Cmdlet output</returns>
		string ExecuteCmdlet(string name, IDictionary<string, string> parameters, IList<string> values);

		/// <summary>
		/// List cmdlets
		/// </summary>
		/// <returns>List of cmdlets</returns>
		string ListCmdlets();

		/// <summary>
		/// Get help for the cmdlet
		/// </summary>
		string GetCmdletHelp(string name);

		/// <summary>
		/// Get info for the cmdlet
		/// </summary>
		string GetCmdletInfo(string name);

		#endregion
	}
}
