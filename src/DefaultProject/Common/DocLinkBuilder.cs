using Talnelio.Common.EcmNotesExporter.CApiWrapper;

namespace Talnelio.Common.EcmNotesExporter
{
    /// <summary>
    /// Represents DocLinkBuilder
    /// </summary>
    public class DocLinkBuilder
    {
        private readonly NotesServer _notesServer;

        /// <summary>
        /// Gets the DB path.
        /// </summary>
        /// <value>
        /// The DB path.
        /// </value>
        public string DBPath { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DocLinkBuilder"/> class.
        /// </summary>
        /// <param name="notesServer">The notes server.</param>
        /// <param name="dbPath">The DB path.</param>
        public DocLinkBuilder(NotesServer notesServer, string dbPath)
        {
            _notesServer = notesServer;

            // A Domino server keeps the full database path. Otherwise only the file name is kept,
            // so "C:\data\x.nsf" becomes "x.nsf".
            if (_notesServer.IsDomino)
            {
                DBPath = dbPath;
            }
            else
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(dbPath);
                DBPath = fileInfo.Name;
            }

        }

        /// <summary>
        /// Builds the URL.
        /// </summary>
        /// <param name="dbReplicaID">The DB replica ID.</param>
        /// <returns></returns>
        public string BuildUrl(string dbReplicaID)
        {
            if (_notesServer.IsDomino)
            {
                return string.Format("http://{0}/{1}?{2}{3}{4}", _notesServer.DominoServerName, DBPath, DominoServerQueryString(), DBPathQueryString(), DBReplicaIDQueryString(dbReplicaID));
            }

            // The Notes scheme puts the replica ID first in the path and leaves out the server
            // parameter.
            return string.Format("Notes:///{0}?{1}{2}", dbReplicaID, DBPathQueryString(), DBReplicaIDQueryString(dbReplicaID));
        }

        /// <summary>
        /// Builds the URL.
        /// </summary>
        /// <param name="dbReplicaID">The DB replica ID.</param>
        /// <param name="viewUNID">The view UNID.</param>
        /// <returns></returns>
        public string BuildUrl(string dbReplicaID, string viewUNID)
        {
            if (_notesServer.IsDomino)
            {
                // Each overload adds one path segment and its matching query parameter to the
                // shorter form.
                return string.Format("http://{0}/{1}/{2}?{3}{4}{5}{6}", _notesServer.DominoServerName, DBPath, viewUNID, DominoServerQueryString(), DBPathQueryString(), DBReplicaIDQueryString(dbReplicaID), ViewUNIDQueryString(viewUNID));
            }

            return string.Format("Notes:///{0}/{1}?{2}{3}{4}", dbReplicaID, viewUNID, DBPathQueryString(), DBReplicaIDQueryString(dbReplicaID), ViewUNIDQueryString(viewUNID));
        }

        /// <summary>
        /// Builds the URL.
        /// </summary>
        /// <param name="dbReplicaID">The DB replica ID.</param>
        /// <param name="viewUNID">The view UNID.</param>
        /// <param name="documentUNID">The document UNID.</param>
        /// <returns></returns>
        public string BuildUrl(string dbReplicaID, string viewUNID, string documentUNID)
        {
            if (_notesServer.IsDomino)
            {
                return string.Format("http://{0}/{1}/{2}/{3}?{4}{5}{6}{7}{8}", _notesServer.DominoServerName, DBPath, viewUNID, documentUNID, DominoServerQueryString(), DBPathQueryString(), DBReplicaIDQueryString(dbReplicaID), ViewUNIDQueryString(viewUNID), DocumentUNIDQueryString(documentUNID));
            }

            return string.Format("Notes:///{0}/{1}/{2}?{3}{4}{5}{6}", dbReplicaID, viewUNID, documentUNID, DBPathQueryString(), DBReplicaIDQueryString(dbReplicaID), ViewUNIDQueryString(viewUNID), DocumentUNIDQueryString(documentUNID));
        }

        /// <summary>
        /// DBs the path query string.
        /// </summary>
        /// <returns></returns>
        public string DBPathQueryString()
        {
            // Each helper starts with "&", so a query string begins "?&" and the parts can be
            // joined in any order.
            return string.Format("&dbpath={0}", DBPath);
        }

        /// <summary>
        /// Dominoes the server query string.
        /// </summary>
        /// <returns></returns>
        public string DominoServerQueryString()
        {
            return string.Format("&dominoserver={0}", _notesServer.DominoServerName);
        }

        /// <summary>
        /// DBs the replica ID query string.
        /// </summary>
        /// <param name="dbReplicaID">The DB replica ID.</param>
        /// <returns></returns>
        public string DBReplicaIDQueryString(string dbReplicaID)
        {
            return string.Format("&dbreplicaid={0}", dbReplicaID);
        }

        /// <summary>
        /// Views the UNID query string.
        /// </summary>
        /// <param name="viewUNID">The view UNID.</param>
        /// <returns></returns>
        public string ViewUNIDQueryString(string viewUNID)
        {
            return string.Format("&viewunid={0}", viewUNID);
        }

        /// <summary>
        /// Documents the UNID query string.
        /// </summary>
        /// <param name="documentUNID">The document UNID.</param>
        /// <returns></returns>
        public string DocumentUNIDQueryString(string documentUNID)
        {
            return string.Format("&documentunid={0}", documentUNID);
        }
    }
}
