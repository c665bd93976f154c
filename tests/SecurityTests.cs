using System;
using System.IO;
using System.Linq;
using Talnelio.Common.EcmExporter;
using Xunit;

namespace Talnelio.Common.EcmNotesExporter.Tests
{
    public class SecurityTests
    {
        private static string Entries(AccessControlList acl)
        {
            // Entries in ACL order, as "U:" or "G:", then id and mask, e.g. "G:Sales Team=331".
            return string.Join(" ", acl.Entries.Select(e => (e.Entity is Group ? "G:" : "U:") + e.EntityId + "=" + e.PermissionMask));
        }

        private static Folder RootWithAcl(LotusNotesExporter exporter)
        {
            Folder root = exporter.GetRootFolders().Single();
            root.ACL = exporter.GetFolderACL(root);
            return root;
        }

        [Fact]
        public void TheAclRolesAndReadersBecomePermissionsUsersAndGroupsAndUnrestrictedDocumentsInherit()
        {
            using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='sample.nsf'/>"))
            {
                LotusNotesExporter exporter = notes.Exporter;
                Folder root = RootWithAcl(exporter);
                // Roles become groups with mask 448 (256+128+64). 511 sets all nine low bits.
                Assert.Equal("U:-Default-=320 U:Acme/Ann Lee=511 U:Acme/Bob Stone=451 G:Sales Team=331 G:LocalDomainServers=511 "
                    + "G:[Admin]=448 G:[Sales]=448 G:[Reviewer]=448", Entries(root.ACL));
                // A role's group holds the users and groups that have the role.
                var sales = (Group)root.ACL.Entries.Single(e => e.EntityId == "[Sales]").Entity;
                Assert.Equal(new[] { "Acme/Ann Lee", "Acme/Bob Stone" }, sales.Users.Select(u => u.Id));
                Assert.Equal("Sales Team", sales.Groups.Single().Id);

                Folder important = exporter.GetSubFolders(root).Single();
                important.ACL = exporter.GetFolderACL(important);
                // The subfolder has a narrower ACL of its own, so it must not inherit.
                Assert.Equal("G:[Sales]=448 U:Acme/Ann Lee=511 G:Sales Team=331", Entries(important.ACL));
                Assert.False(important.InheritSecurity);

                Item[] items = exporter.GetFolderItems(root, null, false, -1);
                Item restricted = items.Single(i => i.Name == "00000906.docx"), open = items.Single(i => i.Name == "00000902.docx");
                // A document with readers gets only those entries; one without them shares the
                // root's ACL and inherits.
                Assert.Equal("G:[Sales]=448 U:Acme/Ann Lee=511", Entries(exporter.GetItemACL(restricted)));
                Assert.False(restricted.InheritSecurity);
                Assert.Equal(Entries(root.ACL), Entries(exporter.GetItemACL(open)));
                Assert.True(open.InheritSecurity);

                Assert.IsType<Group>(exporter.GetEntityDetails("Sales Team"));
                // The union of all permission masks is 511, the same bits Ann Lee and
                // LocalDomainServers hold.
                Assert.Equal(511UL, exporter.GetPermissions().Aggregate(0UL, (mask, p) => mask | p.Mask));
            }
        }

        [Fact]
        public void EachLevelGivesItsPermissionsWhateverOtherFlagsItCarriesAndFolderReadersBringInTheAuthors()
        {
            string database = Path.Combine(Path.GetTempPath(), "acl-" + Guid.NewGuid().ToString("N") + ".nsf");
            // Each level carries extra flags so the masks can be shown not to depend on them.
            File.WriteAllText(database, @"{""title"": ""Levels"", ""acl"": {""entries"": [
                {""name"": ""Nobody"", ""level"": ""noaccess"", ""flags"": [""group""]},
                {""name"": ""CN=Dee Positor/O=Acme"", ""level"": ""depositor"", ""flags"": [""person""]},
                {""name"": ""CN=Rae Reader/O=Acme"", ""level"": ""reader"", ""flags"": [""person"", ""createPersonalFolders""]},
                {""name"": ""Writers"", ""level"": ""author"", ""flags"": [""group"", ""authorNoCreate"", ""nodelete""]},
                {""name"": ""CN=Ed Editor/O=Acme"", ""level"": ""editor"", ""flags"": [""person"", ""nodelete""]},
                {""name"": ""CN=Di Designer/O=Acme"", ""level"": ""designer"", ""flags"": [""person"", ""nodelete""]},
                {""name"": ""CN=Max Manager/O=Acme"", ""level"": ""manager"", ""flags"": [""person"", ""nodelete"", ""createLotusScript""]}]},
              ""notes"": [
                {""id"": ""0x0106"", ""class"": ""form"", ""items"": [{""$TITLE"": ""Memo""}, {""$BODY"": {""richtext"": [""Memo""]}}]},
                {""id"": ""0x010A"", ""class"": ""view"", ""default"": true, ""items"": [{""$TITLE"": ""All""}, {""$FORMULA"": {""formula"": ""SELECT @All""}}]},
                {""id"": ""0x010E"", ""class"": ""view"", ""entries"": [], ""items"": [{""$TITLE"": ""Readers only""}, {""$FLAGS"": ""F""},
                  {""$READERS"": {""textlist"": [""CN=Rae Reader/O=Acme""], ""flags"": [""readers""]}}]},
                {""id"": ""0x0112"", ""class"": ""view"", ""entries"": [], ""items"": [{""$TITLE"": ""Updaters only""}, {""$FLAGS"": ""F""},
                  {""$UPDATERS"": {""textlist"": [""CN=Ed Editor/O=Acme"", ""Outsiders""], ""flags"": [""names""]}}]},
                {""id"": ""0x0902"", ""class"": ""document"", ""items"": [{""Form"": ""Memo""},
                  {""$Readers"": {""textlist"": [""CN=Pat Other/O=Globex""], ""flags"": [""readers""]}}]}]}");
            try
            {
                using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='" + database + "'/>"))
                {
                    LotusNotesExporter exporter = notes.Exporter;
                    Folder root = RootWithAcl(exporter);
                    // No-access "Nobody" is left out. "CN=x/O=y" names show as "y/x". Depositor
                    // gets 449 like editor; designer is 449+28=477, manager 477+32=509.
                    Assert.Equal("U:Acme/Dee Positor=449 U:Acme/Rae Reader=328 G:Writers=320 U:Acme/Ed Editor=449 U:Acme/Di Designer=477 "
                        + "U:Acme/Max Manager=509", Entries(root.ACL));
                    // These roles carry exactly the masks of the levels they are named after.
                    Assert.Equal(new ulong[] { 449, 477, 509 }, new[] { "Editor", "Designer", "Manager" }
                        .Select(name => exporter.GetRoles().Single(r => r.Id == name).Permissions.Aggregate(0UL, (mask, p) => mask | p.Mask)));

                    Folder[] folders = exporter.GetSubFolders(root);
                    // The readers list names only Rae Reader, yet Writers and the higher levels
                    // join. The depositor does not.
                    Assert.Equal("U:Acme/Rae Reader=328 G:Writers=320 U:Acme/Ed Editor=449 U:Acme/Di Designer=477 U:Acme/Max Manager=509",
                        Entries(exporter.GetFolderACL(folders.Single(f => f.Name == "Readers only"))));
                    // A name outside the ACL joins as a user with 448.
                    Assert.Equal("U:Acme/Rae Reader=328 G:Writers=320 U:Acme/Ed Editor=449 U:Acme/Di Designer=477 U:Acme/Max Manager=509 "
                        + "U:Outsiders=448", Entries(exporter.GetFolderACL(folders.Single(f => f.Name == "Updaters only"))));
                    // Document readers alone make up the ACL, even for a name outside the database
                    // ACL.
                    Assert.Equal("U:Globex/Pat Other=448", Entries(exporter.GetItemACL(exporter.GetFolderItems(root, null, false, -1).Single())));
                }
            }
            finally
            {
                File.Delete(database);
            }
        }
    }
}
