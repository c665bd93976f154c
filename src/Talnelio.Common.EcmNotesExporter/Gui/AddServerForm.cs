/*
 * Dialog that lets the user edit the list of certified servers, one per line, prefilled from the
 * parent panel's current set and from the servers the Notes API reports; pressing the button
 * writes the edited list back to the panel.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Talnelio.Common.Collection;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;

namespace Talnelio.Common.EcmNotesExporter.Gui
{
  public partial class AddServerForm : Form
  {
    #region Fields

    private readonly LotusOptionsPanel _parent;
    private string[] _servers = new string[0];

    #endregion Fields

    #region Constructors (1)

    public AddServerForm(LotusOptionsPanel parent)
    {
      _parent = parent;
      InitializeComponent();
      // Stays true unless the button handler runs, so closing the window any other way counts as a
      // cancel.
      IsCancelled = true;

      AddCertifiedServers();
      AddAPIServers();
    }

    #endregion Constructors

    #region Methods (7)

    // Private Methods (7) 

    private void buttonAddServers_Click(object sender, EventArgs e)
    {
      // Both line-ending styles are split on and empty lines dropped, so a trailing newline adds
      // no entry.
      _servers = textBox_ServerList.Text.Split(new[]{"\r\n", "\n"}, StringSplitOptions.RemoveEmptyEntries);

      var serializableDictionary = new SerializableDictionary<string, string>();
      foreach (var serverName in _servers)
      {
        // Repeated names collapse into one key, though _servers keeps every line.
        serializableDictionary[serverName] = serverName;
      }

      _parent.CertifiedServerNames = serializableDictionary;

      IsCancelled = false;
      Close();
    }

    private void AddAPIServers()
    {
      var servers = NotesApplication.GetServers();

      for (int i = 0; i < servers.Count; i++)
      {
        if (!_parent.CertifiedServerNames.ContainsKey(servers[i].DisplayName))
          textBox_ServerList.Text += servers[i].DisplayName + "\r\n";
      }
    }

    private void AddCertifiedServers()
    {
      foreach (KeyValuePair<string, string> pair in _parent.CertifiedServerNames)
      {
        textBox_ServerList.Text += (pair.Key + "\r\n");
      }
    }

    #endregion Methods

    public string[] ServersToAdd()
    {
      return (_servers);
    }

    public bool IsCancelled { get; private set; }
  }
}
