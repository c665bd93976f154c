namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Description of NOTEID.
    /// </summary>
    internal struct NOTEID
    {
        #region Public Methods

        public NOTEID(uint noteId)
        {
            this.NoteID = noteId;
        }

        public override string ToString()
        {
            // Plain decimal of the raw value, e.g. NoteID 4118 gives "4118".
            return this.NoteID.ToString();
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or Sets the NoteID value in the structure.
        /// </summary>
        public uint NoteID;

        #endregion
    }
}
