/*
 * Fills a "Network" tree node with one ServerNode per Notes server, taken either from
 * NotesApplication.GetServers() or from a caller's array, each given this node's progress
 * indicator.
 */
namespace Talnelio.Common.EcmNotesExporter.Gui
{
	using System.Collections.Generic;
	using System.Windows.Forms;
	using CApiWrapper;

	class ServersNode : BaseNode
	{
		public ServersNode(ProgressStatusIndicator psi)
			: base("Network", 4, 4, psi)
		{
		}

		protected override void AddChildren()
		{
			List<NotesServer> servers = NotesApplication.GetServers();
			for (int i = 0; i < servers.Count; i++)
			{
				ServerNode server = new ServerNode(servers[i], Psi);
				Nodes.Add(server);
			}
		}

		/// <summary>
		/// Used for a custom server list; unlike the parameterless overload, it logs each server it
		/// adds.
		/// </summary>
		protected override void AddChildren(NotesServer[] servers)
		{
			for (int i = 0; i < servers.Length; i++)
			{
				ServerNode server = new ServerNode(servers[i], Psi);
				Nodes.Add(server);
				Log.WriteLine("ServersNode", "Added custom server {0}",
					servers[i].DisplayName);
			}
		}
	}
}
