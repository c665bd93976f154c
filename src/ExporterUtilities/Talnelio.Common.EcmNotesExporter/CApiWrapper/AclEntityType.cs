using System;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Type of entity in ACL.
    /// </summary>
    public enum AclEntityType
    {
        /// <summary>
        /// User
        /// </summary>
        User,
        /// <summary>
        /// Group.
        /// </summary>
        Group
    }
}
