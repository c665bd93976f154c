/*
 * Provides TreeView nodes for browsing Notes servers, directories and databases, with children
 * loaded only when requested. A node whose children are not yet loaded gets a DummyNode
 * placeholder, so the tree shows an expand marker. LoadChildren swaps the placeholder for real
 * children via AddChildren and gives each new child its own placeholder. DirectoryNode lists
 * subdirectories before databases. On a non-Domino server it also merges entries from the user's
 * VirtualStore copy of the Notes data folder. Every node shares the one static _notesDatabases
 * dictionary, which the most recent DirectoryNode.AddChildren replaces.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CApiWrapper = Talnelio.Common.EcmNotesExporter.CApiWrapper;

namespace Talnelio.Common.EcmNotesExporter.Gui
{
    internal class DummyNode : BaseNode
    {
        public DummyNode(ProgressStatusIndicator psi)
            : base("Dummy", 0, 0, psi)
        {
            // Marked as loaded so that calling PreloadChildren on the placeholder adds nothing
            // beneath it.
            _childrenAdded = true;
        }
    }

    internal class DirectoryNode : BaseNode
    {
        private readonly CApiWrapper.NotesDirectory _notesDirectory;

        protected virtual string Server
        {
            get { return _notesDirectory.Server.Name; }
        }

        protected virtual string Directory
        {
            get { return _notesDirectory.Path; }
        }

        protected virtual string File
        {
            get { return _notesDirectory.Name; }
        }

        public DirectoryNode(CApiWrapper.NotesDirectory notesDirectory, ProgressStatusIndicator psi)
            : base(notesDirectory.Name, 0, 1, psi)
        {
            _notesDirectory = notesDirectory;
        }

        public DirectoryNode(string name, int imageIndex, int selectedImageIndex, ProgressStatusIndicator psi)
            : base(name, imageIndex, selectedImageIndex, psi)
        {
            // Leaves _notesDirectory null, so a node built this way needs overrides of Server and
            // Directory, as ServerNode provides, before AddChildren can run.
            _notesDirectory = null;
        }

        protected override void AddChildren()
        {
            // let's get the database of the server
            CApiWrapper.NotesServer notesServer = new CApiWrapper.NotesServer(Server);
            CApiWrapper.NotesDirectory directoryNotes = new CApiWrapper.NotesDirectory(Directory, Directory, notesServer, Psi);
            // Replaces the shared static dictionary rather than adding to it, so it then holds
            // only this directory's items plus the VirtualStore additions below.
            _notesDatabases = directoryNotes.GetDatabases();
            foreach (KeyValuePair<string, CApiWrapper.NotesBaseItem> pair in _notesDatabases)
            {
                if (pair.Value is CApiWrapper.NotesDirectory)
                {
                    Nodes.Add(new DirectoryNode(pair.Value as CApiWrapper.NotesDirectory, Psi));
                }
            }

            foreach (KeyValuePair<string, CApiWrapper.NotesBaseItem> pair in _notesDatabases)
            {
                if (pair.Value is CApiWrapper.NotesDatabase)
                {
                    Nodes.Add(new DatabaseNode(pair.Value as CApiWrapper.NotesDatabase, Psi));
                }
            }

            
            if (!notesServer.IsDomino)
            {
                if (_notesInstallationEnvironment == null)
                {
                    _notesInstallationEnvironment = CApiWrapper.NotesUtils.GetLotusNotesInfo();
                }

                string notesDataPath = _notesInstallationEnvironment.DataPath;
                string dominoDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                dominoDataPath = System.IO.Path.Combine(dominoDataPath, "VirtualStore");
                // The drive part of the data path is dropped under VirtualStore. For example,
                // "C:\Notes\Data" maps to LocalApplicationData\VirtualStore\Notes\Data.
                dominoDataPath = System.IO.Path.Combine(dominoDataPath, notesDataPath.Substring(notesDataPath.IndexOf('\\') + 1));
                if (string.Compare(Directory, notesDataPath, true) != 0)
                {
                    // The directory path have different dir structure then that of in AppData folder
                    if (Directory.Contains("\\") && Directory.StartsWith(notesDataPath.Substring(notesDataPath.LastIndexOf("\\") + 1), StringComparison.InvariantCultureIgnoreCase))
                    {
                        dominoDataPath = System.IO.Path.Combine(dominoDataPath, Directory.Substring(Directory.IndexOf('\\') + 1));
                    }
                    else
                    {
                        dominoDataPath = System.IO.Path.Combine(dominoDataPath, Directory);
                    }
                }

                if (System.IO.Directory.Exists(dominoDataPath))
                {
                    // let's add all folders and databases from VirtualStore if not present already
                    List<string> keysPrefix = new List<string>(_notesDatabases.Keys);
                    // Only the last path segment of each existing key is kept. A VirtualStore
                    // entry is skipped when its name matches any of these, whatever folder it sits
                    // in.
                    keysPrefix = keysPrefix.ConvertAll<string>(str => { return str.Substring(str.LastIndexOf('\\') + 1); });


                    CApiWrapper.NotesDirectory directoryNotes2 = new CApiWrapper.NotesDirectory(dominoDataPath, dominoDataPath, notesServer, Psi);
                    foreach (KeyValuePair<string, CApiWrapper.NotesBaseItem> pair in directoryNotes2.GetDatabases())
                    {
                        if (pair.Value is CApiWrapper.NotesDirectory)
                        {
                            if (!keysPrefix.Contains(pair.Key.Substring(pair.Key.LastIndexOf('\\') + 1)))
                            {
                                Nodes.Add(new DirectoryNode(pair.Value as CApiWrapper.NotesDirectory, Psi));
                                // Entries added from VirtualStore are also recorded in the shared
                                // dictionary, so GetLoadedDatabases includes them.
                                _notesDatabases[pair.Key] = pair.Value;
                            }
                        }
                        else if (pair.Value is CApiWrapper.NotesDatabase)
                        {
                            if (!keysPrefix.Contains(pair.Key.Substring(pair.Key.LastIndexOf('\\') + 1)))
                            {
                                Nodes.Add(new DatabaseNode(pair.Value as CApiWrapper.NotesDatabase, Psi));
                                _notesDatabases[pair.Key] = pair.Value;
                            }
                        }
                    }
                }
            }
        }

        public ServerNode GetServer()
        {
            TreeNode parent = this;
            // A ServerNode is itself a DirectoryNode, so calling this on a server node returns
            // that node.
            while ((parent != null) && (!(parent is ServerNode)))
            {
                parent = parent.Parent;
            }

            if (parent == null)
            {
                throw new Exception("Can't find parent server node");
            }

            return (ServerNode) parent;
        }
    }

    internal class DatabaseNode : BaseNode
    {
        private readonly CApiWrapper.NotesDatabase _notesDatabase;
        public DatabaseNode(CApiWrapper.NotesDatabase notesDatabase, ProgressStatusIndicator psi)
            : base(notesDatabase.Name, 2, 2, psi)
        {
            // Databases have no children, so no placeholder is added and the node shows no expand
            // marker.
            _childrenAdded = true;
            _notesDatabase = notesDatabase;
            // Paths ending in "ntf" in any letter case get image 5; all other databases keep image
            // 2.
            if(_notesDatabase.Path.EndsWith("ntf", true, System.Globalization.CultureInfo.CurrentUICulture))
            {
                ImageIndex = 5;
                SelectedImageIndex = 5;
            }
        }

        protected override void AddChildren()
        {
        }

        public CApiWrapper.NotesDatabase GetConnection()
        {
            return _notesDatabase;
        }
    }

    internal class ServerNode : DirectoryNode
    {
        #region Properties

        private readonly CApiWrapper.NotesServer _notesServer;

        protected override string Server
        {
            get { return _notesServer.Name; }
        }

        protected override string Directory
        {
            // Domino servers start from the root, shown by an empty path. A local client starts
            // from the Notes data path, which is looked up again on every access.
            get { return _notesServer.IsDomino ? string.Empty : CApiWrapper.NotesUtils.GetLotusNotesInfo().DataPath; }
        }

        protected override string File
        {
            get { return string.Empty; }
        }

        #endregion

        public ServerNode(CApiWrapper.NotesServer notesServer, ProgressStatusIndicator psi)
            : base(notesServer.DisplayName, 3, 3, psi)
        {
            _notesServer = notesServer;
        }
    }

    internal abstract class BaseNode : TreeNode
    {
        /// <summary>
        /// Guards LoadChildren, so children are built once until ReloadChildren resets this flag.
        /// </summary>
        internal bool _childrenAdded = false;
        /// <summary>
        /// Static, so all nodes in all trees share it. GetLoadedDatabases returns whatever the last
        /// directory load stored.
        /// </summary>
        internal static Dictionary<string, CApiWrapper.NotesBaseItem> _notesDatabases = new Dictionary<string, CApiWrapper.NotesBaseItem>(0);
        internal CApiWrapper.NotesInstallationEnvironment _notesInstallationEnvironment = null;

        private readonly ProgressStatusIndicator _psi;

        protected BaseNode(string name, int imageIndex, int selectedImageIndex, ProgressStatusIndicator psi)
            : base(name, imageIndex, selectedImageIndex)
        {
            _psi = psi;
        }

        #region Methods

        public void PreloadChildren()
        {
            if (!_childrenAdded)
            {
                Nodes.Add(new DummyNode(Psi));
            }
        }

        public Dictionary<string, CApiWrapper.NotesBaseItem> GetLoadedDatabases()
        {
            return _notesDatabases;
        }

        public void LoadChildren()
        {
            if (!_childrenAdded)
            {
                Nodes.Clear();
                AddChildren();
                _childrenAdded = true;

                // Each child is cast to BaseNode, so AddChildren must add only BaseNode types.
                foreach (BaseNode node in Nodes)
                {
                    node.PreloadChildren();
                }
            }
        }

        /// <summary>
        /// Reloads unconditionally, ignoring _childrenAdded. The base AddChildren(servers) throws,
        /// so only a subclass that overrides it can be a root loaded this way.
        /// </summary>
        public void LoadChildren(CApiWrapper.NotesServer[] servers)
        {
            Nodes.Clear();
            AddChildren(servers);
            _childrenAdded = true;

            foreach (BaseNode node in Nodes)
            {
                node.PreloadChildren();
            }
        }

        /// <summary>
        /// Without expand, the node goes back to showing only a placeholder, and the real children
        /// are rebuilt on the next LoadChildren.
        /// </summary>
        public void ReloadChildren(bool expand)
        {
            Nodes.Clear();
            _childrenAdded = false;
            PreloadChildren();
            if (expand)
            {
                LoadChildren();
            }
        }

        protected virtual void AddChildren()
        {
            throw new Exception(GetType().Name + " has no children");
        }

        protected virtual void AddChildren(CApiWrapper.NotesServer[] servers)
        {
            throw new Exception(GetType().Name + " has no children");
        }

        #endregion


        protected ProgressStatusIndicator Psi
        {
            get { return _psi; }
        }
    }
}
