using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
	/// <summary>
	/// One access control entry. The flag bits are kept raw and decoded by the properties below.
	/// </summary>
	public class NotesAce
	{
		#region Constants
		/// <summary>
		/// Flags named NO... deny when set, so their properties are true when the bit is clear; the
		/// other flags grant when set.
		/// </summary>
		private const ushort ACL_FLAG_NOCREATE = 0x0001;
		private const ushort ACL_FLAG_NODELETE = 0x0004;
		private const ushort ACL_FLAG_PERSON_AGENTS = 0x0008;
		private const ushort ACL_FLAG_PERSON_FOLDERS = 0x0010;
		private const ushort ACL_FLAG_GROUP = 0x0040;
		private const ushort ACL_FLAG_SHARED_FOLDERS = 0x0080;
		private const ushort ACL_FLAG_LOTUSSCRIPT = 0x0100;
		private const ushort ACL_FLAG_PUBLIC_READER = 0x0200;
		private const ushort ACL_FLAG_PUBLIC_WRITER = 0x0400;
		private const ushort ACL_FLAG_NOREPLICATIONREQUEST = 0x0800;
		private const ushort ACL_FLAG_NOREPLICATECOPYDOCS = 0x1000;
		private const ushort ACL_FLAG_ADMIN_READER_AUTHOR = 0x4000;
		#endregion

		#region Fields
		private readonly string _name;
		private readonly AclAccessLevel _aclAccessLevel;
		private readonly List<string> _roles;
		private readonly ushort _accessFlags;
		#endregion

		#region Constructor
		public NotesAce(string name, AclAccessLevel aclAccessLevel, List<string> roles, ushort accessFlags)
		{
			_name = name;
			_aclAccessLevel = aclAccessLevel;
			// The caller's list is kept by reference, so later changes to it show through Roles. A
			// null list makes Roles throw.
			_roles = roles;
			_accessFlags = accessFlags;
		}

		#endregion

		#region Properties
		public string Name
		{
			get { return _name; }
		}

		public AclAccessLevel AccessLevel
		{
			get { return _aclAccessLevel; }
		}

		public AclEntityType EntityType
		{
			get
			{
				// Any entry without the group bit counts as a user.
				var type = AclEntityType.User;
				if ((this._accessFlags & ACL_FLAG_GROUP) == ACL_FLAG_GROUP)
					type = AclEntityType.Group;

				return type;

			}
		}

		public ReadOnlyCollection<string> Roles
		{
			get { return _roles.AsReadOnly(); }
		}

		public bool CanCreateNotes
		{
			get { return (this._accessFlags & ACL_FLAG_NOCREATE) == 0; }
		}

		public bool CanDeleteNotes
		{
			get { return (this._accessFlags & ACL_FLAG_NODELETE) == 0; }
		}

		public bool CanCreatePersonalAgents
		{
			get { return (this._accessFlags & ACL_FLAG_PERSON_AGENTS) > 0; }
		}
		public bool CanCreatePersonalFolders
		{
			get { return (this._accessFlags & ACL_FLAG_PERSON_FOLDERS) > 0; }
		}
		public bool CanCreateSharedViewAndFolders
		{
			get { return (this._accessFlags & ACL_FLAG_SHARED_FOLDERS) > 0; }
		}
		public bool CanCreateLotusScript
		{
			get { return (this._accessFlags & ACL_FLAG_LOTUSSCRIPT) > 0; }
		}
		public bool CanReadPublicNotes
		{
			get { return (this._accessFlags & ACL_FLAG_PUBLIC_READER) > 0; }
		}
		public bool CanWritePublicNotes
		{
			get { return (this._accessFlags & ACL_FLAG_PUBLIC_WRITER) > 0; }
		}
		public bool CanRegisterMonitors
		{
			get { return (this._accessFlags & ACL_FLAG_NOREPLICATIONREQUEST) == 0; }
		}
		public bool CanAdminServerModifyReadersAndAuthors
		{
			get { return (this._accessFlags & ACL_FLAG_ADMIN_READER_AUTHOR) > 0; }
		}
		public bool CanReplicateOrCopyDatabase
		{
			get { return (this._accessFlags & ACL_FLAG_NOREPLICATECOPYDOCS) == 0; }
		}

		#endregion
	}
}
