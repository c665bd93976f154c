using System;
using System.Text;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Holds the data shared by Notes items: name, path, optional dates, database info and the
    /// server the item lives on.
    /// </summary>
    public class NotesBaseItem
    {
        #region Private Members
        private string _name;
        private readonly string _path;
        protected readonly NotesServer _server;
        private readonly DateTime? _createdDate;
        private readonly DateTime? _modifiedDate;
        private readonly string _dbInfo;
        private readonly ProgressStatusIndicator _psi;
        #endregion
        #region Constructors
        public NotesBaseItem(string name, string path, NotesServer server,ProgressStatusIndicator psi):this(name,path,null,null,server,psi)
        {
        }
        public NotesBaseItem(string name, string path,DateTime? createDate,NotesServer server, ProgressStatusIndicator psi):this(name,path,createDate,null,server,psi)
        { 
        }
        public NotesBaseItem(string name, string path,NotesServer server,DateTime? modifiedDate,ProgressStatusIndicator psi):this(name,path,null,modifiedDate,server,psi)
        {
        }
        /// <summary>
        /// Every shorter constructor ends here and passes null for dbInfo and for any date it
        /// omits.
        /// </summary>
        public NotesBaseItem(string name, string path, DateTime? createDate, DateTime? modifiedDate, NotesServer server,ProgressStatusIndicator psi):this(name,path,createDate,modifiedDate,null,server,psi)
        {
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Name </param>
        /// <param name="path">Path to the Notes Item</param>
        /// <param name="server">The notes server; the local host is used if null.</param>
        /// <param name="createDate">The created date</param>
        /// <param name="modifiedDate">The modified date</param>
        /// <param name="dbInfo">Database info</param>
        /// <param name="psi">The progress status indicator</param>
        /// <exception cref="NullReferenceException">If name or path is null.</exception>
        public NotesBaseItem(string name, string path, DateTime? createDate,DateTime? modifiedDate,string dbInfo,  NotesServer server, ProgressStatusIndicator psi)
        {
            if (name == null)
            {
                throw new NullReferenceException("name");
            }
            if (path == null)
            {
                throw new NullReferenceException("path");
            }
            _name = name;
            _path = path;
            _createdDate = createDate;
            _modifiedDate = modifiedDate;
            _dbInfo = dbInfo;
            _psi = psi;
            // A null server falls back to NotesServer.LocalHost, so _server is never null after
            // construction.
            if (server != null)
            {
                _server = server;
            }
            else
            {
                _server = NotesServer.LocalHost;
            }
        }

        #endregion

        #region Various Properties

        public string Name
        {
            get { return _name; }
            // Only Name can change after construction, and only from a subclass.
            protected set { _name = value; }
        }

        public string Path
        {
            get { return _path; }
        }

        public DateTime? CreatedDate
        {
            get { return _createdDate; }
        }

        public DateTime? ModifiedDate
        {
            get { return _modifiedDate; }
        }

        public string DBInfo
        {
            get { return _dbInfo; }
        }

        public NotesServer Server
        {
            get { return _server; }
        }

        public ProgressStatusIndicator Psi
        {
            get { return this._psi; }
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// An empty server name gives the bare path, which is empty if _path is; otherwise the path
        /// is joined with the server name by OSPathNetConstruct.
        /// </summary>
        protected string BuildNotesDbPath()
        {
            var notesDbPath = "";
            if (_path != "")
            {
                notesDbPath = _path;
            }
            if (_server.Name != "") 
            {
                // The native call writes into this builder; 256 is only its starting capacity.
                var pathWithServer = new StringBuilder(256);
                var temp = NotesApi.OSPathNetConstruct(null, _server.Name, _path,
                                                                    pathWithServer);
                if (temp != 0)
                {
                    // A nonzero status from the native call becomes a NotesException.
                    throw new NotesException(NotesUtils.GetAPIError(temp));
                }
                notesDbPath = pathWithServer.ToString();
            }
            return notesDbPath;
        }
        #endregion
    }
}
