// Stand-in for the host's framework (Talnelio.Common.EcmExporter): permissions, roles, users, groups and ACLs.
using System.Collections.Generic;

namespace Talnelio.Common.EcmExporter
{
    public class Permission
    {
        public Permission(string id, string name, string description, ulong mask)
        {
            Id = id;
            Name = name;
            Description = description;
            Mask = mask;
        }

        public string Id { get; }
        public string Name { get; }
        public string Description { get; }
        public ulong Mask { get; }
    }

    public class Role
    {
        public Role(string id, string name, string description, Permission[] permissions)
        {
            Id = id;
            Name = name;
            Description = description;
            Permissions = permissions;
        }

        public string Id { get; }
        public string Name { get; }
        public string Description { get; }
        public Permission[] Permissions { get; }
    }

    public abstract class SecurityEntity
    {
        protected SecurityEntity(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
    }

    public class User : SecurityEntity
    {
        public User(string id, string name, string loginName, string email)
            : base(id, name)
        {
            LoginName = loginName;
            Email = email;
        }

        public string LoginName { get; }
        public string Email { get; }
    }

    public class Group : SecurityEntity
    {
        public Group(string id, string name, string description)
            : base(id, name)
        {
            Description = description;
        }

        public string Description { get; }
        public List<User> Users { get; } = new List<User>();
        public List<Group> Groups { get; } = new List<Group>();

        public void AddUser(User user) { Users.Add(user); }
        public void AddGroup(Group group) { Groups.Add(group); }
    }

    public class AccessControlEntry
    {
        public AccessControlEntry(ulong permissionMask, SecurityEntity entity)
        {
            PermissionMask = permissionMask;
            Entity = entity;
        }

        public ulong PermissionMask { get; }
        public SecurityEntity Entity { get; }
        public string EntityId => Entity.Id;
    }

    public class AccessControlList
    {
        private readonly List<AccessControlEntry> _entries = new List<AccessControlEntry>();

        public void AddEntry(AccessControlEntry entry) { _entries.Add(entry); }
        public int Count => _entries.Count;
        public IEnumerable<AccessControlEntry> Entries => _entries;
    }
}
