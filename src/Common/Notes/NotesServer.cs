using System.Text.RegularExpressions;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Represents a Domino server
    /// </summary>
    public class NotesServer
    {

        private readonly string _name;
        private readonly string _displayName;

        /// <summary>
        /// Initializes a new instance of the <see cref="NotesServer"/> class.
        /// </summary>
        /// <param name="name">The full name of the server.</param>
        public NotesServer(string name)
            : this(name,null)
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NotesServer"/> class.
        /// </summary>
        /// <param name="name">The full name of the server.</param>
        /// <param name="displayName">The name used to display the server.</param>
        public NotesServer(string name, string displayName)
        {
            // A null name becomes empty, which makes IsDomino false, just as for LocalHost.
            if (name == null)
                name = "";

            _name = name;
            if (displayName == null)
            {
                // Without a display name one is derived, e.g. "CN=Srv1/O=Org" becomes "Srv1/Org".
                // Only these exact upper-case markers are removed, so other components stay as
                // they are.
                _displayName = _name.Replace("CN=", "");
                _displayName = _displayName.Replace("/O=", "/");
            }
            else
            {
                _displayName = displayName;
            }
        }
 
        /// <summary>
        /// Gets the server name for the full name without Common Name (CN) and organization (O).
        /// </summary>
        public string DominoServerName
        {
            get
            {
                // For "CN=Srv1/O=Org" this returns "Srv1". The pattern is not anchored, and a name
                // without both markers returns null.
                Regex regEx = new Regex("CN=([^/]*)/O=(.*)");
                Match match = regEx.Match(_name);
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the full server's name.
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Gets the name used to display the server.
        /// </summary>
        public string DisplayName
        {
            get { return _displayName; }
        }

        /// <summary>
        /// Gets a <see cref="NotesServer"/> of a local machine.
        /// </summary>
        public static NotesServer LocalHost
        {
            get { return new NotesServer("", "Local Machine"); }
        }

        /// <summary>
        /// Gets a boolean value indicating whether the current server is a Domino server.
        /// </summary>
        public bool IsDomino
        {
            // An empty name denotes the local machine.
            get { return !string.IsNullOrEmpty(_name); }
        }
    }

}
