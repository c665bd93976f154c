/*
 * Fills a tree with a local server node and a servers node, loads a node's children just before it
 * expands, and enables OK only while a database node is selected. The server list comes from the
 * parent panel's certified server names when there are any; otherwise the servers node preloads
 * its own, and Add Servers loads more into it. OK, or a double click on a database, hands that
 * database's connection out through SelectedNSF.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;

namespace Talnelio.Common.EcmNotesExporter.Gui
{
  /// <summary>
  /// Lets the user pick a Notes database: the local data directory and the servers, with their folders and databases.
  /// </summary>
  public class SelectLotusNsfForm : Form
  {
    #region Fields

    private readonly LotusOptionsPanel _parent;
    private readonly ProgressStatusIndicator _psi;
    private TreeView treeViewDatabases;
    private ImageList imageListNodes;
    private Button buttonAddServers;
    private Button buttonOK;
    private Button buttonCancel;
    private ServersNode _serversNode;

    #endregion Fields

    public SelectLotusNsfForm(ProgressStatusIndicator psi, LotusOptionsPanel parent)
    {
      // A null indicator is replaced, so the nodes always get one.
      _psi = psi ?? new ProgressStatusIndicator();
      _parent = parent;
      InitializeComponent();

      var localServer = new ServerNode(new NotesServer(""), _psi) { Text = "Local" };
      _serversNode = new ServersNode(_psi);
      treeViewDatabases.Nodes.Add(localServer);
      treeViewDatabases.Nodes.Add(_serversNode);
      // Only the keys of the certified server names are used, and each becomes a NotesServer.
      if (_parent.CertifiedServerNames != null && _parent.CertifiedServerNames.Count > 0)
      {
        _serversNode.LoadChildren(ToServers(_parent.CertifiedServerNames.Keys));
      }
      else
      {
        _serversNode.PreloadChildren();
      }
      localServer.PreloadChildren();
      localServer.Expand();
    }

    /// <summary>
    /// The database the user chose.
    /// </summary>
    public NotesDatabase SelectedNSF { get; private set; }

    private void InitializeComponent()
    {
      treeViewDatabases = new TreeView();
      imageListNodes = new ImageList();
      buttonAddServers = new Button();
      buttonOK = new Button();
      buttonCancel = new Button();
      SuspendLayout();
      // 
      // imageListNodes: folder, open folder, database, server, network, template
      // 
      imageListNodes.ColorDepth = ColorDepth.Depth32Bit;
      imageListNodes.ImageSize = new Size(16, 16);
      for (int i = 0; i < 6; i++)
      {
        imageListNodes.Images.Add(new Bitmap(16, 16));
      }
      // 
      // treeViewDatabases
      // 
      treeViewDatabases.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      treeViewDatabases.HideSelection = false;
      treeViewDatabases.ImageList = imageListNodes;
      treeViewDatabases.Location = new Point(12, 12);
      treeViewDatabases.Name = "treeViewDatabases";
      treeViewDatabases.Size = new Size(360, 330);
      treeViewDatabases.TabIndex = 0;
      treeViewDatabases.BeforeExpand += treeViewDatabases_BeforeExpand;
      treeViewDatabases.AfterSelect += treeViewDatabases_AfterSelect;
      treeViewDatabases.NodeMouseDoubleClick += treeViewDatabases_NodeMouseDoubleClick;
      // 
      // buttonAddServers
      // 
      buttonAddServers.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
      buttonAddServers.Location = new Point(12, 352);
      buttonAddServers.Name = "buttonAddServers";
      buttonAddServers.Size = new Size(100, 23);
      buttonAddServers.TabIndex = 1;
      buttonAddServers.Text = "Add &Servers...";
      buttonAddServers.Click += buttonAddServers_Click;
      // 
      // buttonOK
      // 
      buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      buttonOK.Enabled = false;
      buttonOK.Location = new Point(216, 352);
      buttonOK.Name = "buttonOK";
      buttonOK.Size = new Size(75, 23);
      buttonOK.TabIndex = 2;
      buttonOK.Text = "&OK";
      buttonOK.Click += buttonOK_Click;
      // 
      // buttonCancel
      // 
      buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      buttonCancel.DialogResult = DialogResult.Cancel;
      buttonCancel.Location = new Point(297, 352);
      buttonCancel.Name = "buttonCancel";
      buttonCancel.Size = new Size(75, 23);
      buttonCancel.TabIndex = 3;
      buttonCancel.Text = "&Cancel";
      // 
      // SelectLotusNsfForm
      // 
      AcceptButton = buttonOK;
      CancelButton = buttonCancel;
      ClientSize = new Size(384, 387);
      Controls.Add(treeViewDatabases);
      Controls.Add(buttonAddServers);
      Controls.Add(buttonOK);
      Controls.Add(buttonCancel);
      MaximizeBox = false;
      MinimizeBox = false;
      Name = "SelectLotusNsfForm";
      ShowIcon = false;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      Text = "Select Lotus Notes Database";
      ResumeLayout(false);
    }

    private static NotesServer[] ToServers(IEnumerable<string> names)
    {
      var servers = new List<NotesServer>();
      foreach (string name in names)
      {
        servers.Add(new NotesServer(name));
      }
      return servers.ToArray();
    }

    private void treeViewDatabases_BeforeExpand(object sender, TreeViewCancelEventArgs e)
    {
      try
      {
        Cursor = Cursors.WaitCursor;
        ((BaseNode)e.Node).LoadChildren();
      }
      catch (Exception ex)
      {
        // A failed load is logged and shown, and cancelling the event keeps the node collapsed
        // instead of expanding it empty.
        Log.WriteLine(LogLevel.Error, this, "Failed to list the contents of '{0}'", e.Node.Text, ex);
        MessageBox.Show(this, ex.Message, "Lotus Notes Exporter", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        e.Cancel = true;
      }
      finally
      {
        // Restores the cursor whether or not the load failed.
        Cursor = Cursors.Default;
      }
    }

    private void treeViewDatabases_AfterSelect(object sender, TreeViewEventArgs e)
    {
      buttonOK.Enabled = e.Node is DatabaseNode;
    }

    private void treeViewDatabases_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
    {
      if (e.Node is DatabaseNode)
      {
        // A double click on a database takes the same path as OK.
        buttonOK_Click(sender, e);
      }
    }

    private void buttonAddServers_Click(object sender, EventArgs e)
    {
      using (var addServerForm = new AddServerForm(_parent))
      {
        addServerForm.ShowDialog(this);
        // Servers are loaded only when the add dialog was not cancelled.
        if (!addServerForm.IsCancelled)
        {
          _serversNode.LoadChildren(ToServers(addServerForm.ServersToAdd()));
          _serversNode.Expand();
        }
      }
    }

    private void buttonOK_Click(object sender, EventArgs e)
    {
      var databaseNode = treeViewDatabases.SelectedNode as DatabaseNode;
      if (databaseNode == null)
      {
        return;
      }
      // Only a selected database node gets here; its connection becomes the result before the
      // dialog closes with OK.
      SelectedNSF = databaseNode.GetConnection();
      DialogResult = DialogResult.OK;
      Close();
    }
  }
}
