/*
 * Builds the access control lists, security entities, filter definitions and folder tree that the
 * exporter reports for a Notes database. Item and folder ACLs start from the reader and updater
 * names on a document or view. Each name is resolved against the cached database ACL
 * (_notesDatabaseAcl), and each Notes entry becomes an entry with a permission bit mask. A node is
 * marked as inheriting when its list matches its parent's. GetSubFolders derives child folders
 * from the flat list of views by matching path prefixes, creating folders for path segments that
 * have no view of their own; it can also add a hidden-views container, split folders for a large
 * folder, and InfoPath image folders. Long loops check the shared stop and pause signals, breaking
 * on stop and blocking in WaitOne while paused. Reader and author lists are computed once and
 * cached in fields, and the hrefs of split folders are remembered across calls.
 */
#region References

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Threading;
using System.Xml;
using Talnelio.Common.EcmExporter;
using Talnelio.Common.EcmExporter.Config;
using Talnelio.Common.EcmExporter.Config.CustomFilter;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.EcmNotesExporter.EcmItems;

#endregion

namespace Talnelio.Common.EcmNotesExporter
{
    public partial class LotusNotesExporter : PauseAndResume, IEcmXmlStoreExporter, ITemplatesProvider
    {
        #region Private ACL methods

        /// <summary>
        /// Returns an empty list for image items and for item types with no backing Notes document.
        /// Otherwise the document's reader names decide the entries: with no readers, every
        /// database ACL entry at Reader level or above; with readers, one entry per named reader,
        /// in the order listed.
        /// </summary>
        private AccessControlList BuildNotesItemAcl(Item item)
        {
            if (item is NotesImageItem)
            {
                return new AccessControlList();
            }

            NotesDocument notesDocument;
            if (item is NotesDataItem)
            {
                notesDocument = ((NotesDataItem)item).Document;
            }
            else if (item is NotesDocumentItem)
            {
                var notesDocumentItem = ((NotesDocumentItem)item);
                notesDocument = notesDocumentItem.Document;
            }
            else if (item is NotesInfoPathDocumentItem)
            {
                var notesDocumentItem = ((NotesInfoPathDocumentItem)item);
                notesDocument = notesDocumentItem.Document;
            }
            else
            {
                return new AccessControlList();
            }

            ICollection<string> readers = notesDocument.Readers;
            ICollection<NotesAce> notesAces;
            if (readers.Count == 0)
            {
                // The cached list is only enumerated here, never added to, so it is used without
                // copying.
                notesAces = GetReaderAndAboveAcl();
            }
            else
            {
                notesAces = GetFolderACLByName(readers);
            }

            var aces = new AccessControlList();
            // Stopping ends the loop early, so the list returned may hold only some of the
            // entries; a pause blocks inside the loop until it is lifted.
            foreach (NotesAce notesAce in notesAces)
            {
                if (_psi.StopSignaled)
                {
                    break;
                }

                if (_psi.PausedSignaled)
                {
                    WaitOne(); // wait for pause to cancel
                }

                // A group whose name is a key of the database role collection is expanded: its
                // listed members are attached to the Group before the entry is added, so the
                // exported group carries its membership.
                if (notesAce.EntityType == AclEntityType.Group && _notesDatabase.RolesUserCollection.ContainsKey(notesAce.Name))
                {
                    ulong permissionMask;
                    Group group = (Group)GetSecurityEntity(notesAce, out permissionMask);
                    AddGroupMembers(group);
                    aces.AddEntry(new AccessControlEntry(permissionMask, group));
                }
                else
                {
                    aces.AddEntry(NotesAceToEcmAce(notesAce));
                }
            }
            // The parent comparison is order-sensitive, so the same entries in a different order
            // do not set inheritance. The list is returned either way; only the InheritSecurity
            // flag differs.
            var parent = item.Parent;
            if (parent != null && parent.ACL != null &&
                CompareItemACLWithParent(parent.ACL, aces))
            {
                item.InheritSecurity = true; // Inherit parent permissions
                return aces;
            }
            return aces;
        }

        /// <summary>
        /// Folder ACLs come from three sources. The database root uses every database ACL entry
        /// except NoAccess. A folder whose Href parses as a hex view id uses the view's readers (or
        /// all Reader-and-above entries when it names none) plus author-level entries. Any other
        /// Href, such as the GUID of a synthetic or split folder, yields an empty list.
        /// </summary>
        private AccessControlList BuildNotesFolderAcl(Folder folder)
        {
            if (folder is NotesImageFolder)
            {
                return new AccessControlList();
            }
            Report("Retrieving ACL of Notes folder '{0}'.", folder.Name);

            ICollection<NotesAce> notesAces;
            if (folder.Parent == null)
            {
                // Entries keep the enumeration order of the database ACL dictionary, and no reader
                // filtering applies at the root.
                notesAces = new List<NotesAce>(_notesDatabaseAcl.Values).FindAll(ace => ace.AccessLevel != AclAccessLevel.NoAccess);
            }
            else
            {
                uint notesViewId;
                ICollection<string> folderReaders;
                ICollection<string> folderUpdaters;

                // Href holds the view's note id in hex; formatting it back with X8 pads it to
                // eight digits to match the keys of _allNotesViews, e.g. Href "1A2B" becomes key
                // "00001A2B".
                if (uint.TryParse(folder.Href, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out notesViewId))
                {
                    var nView = _allNotesViews[notesViewId.ToString("X8")];

                    folderReaders = nView.Readers;
                    folderUpdaters = nView.Updaters;
                    if (folderReaders.Count == 0)
                    {
                        // Copied into a new list because entries are appended to notesAces below;
                        // appending to the cached reader list itself would change what every later
                        // caller of GetReaderAndAboveAcl receives.
                        notesAces = new List<NotesAce>(GetReaderAndAboveAcl());
                    }
                    else
                    {
                        notesAces = GetFolderACLByName(folderReaders);
                    }
                    
                }
                else
                {
                    return new AccessControlList();
                }

                // Reader list is given but no explicit authors: author and above users are folder users as well
                if (folderReaders.Count != 0 && folderUpdaters.Count == 0)
                {
                    // This lookup uses the Href exactly as stored. Only public folders, not
                    // private ones and not plain views, receive the author-level entries. Contains
                    // decides duplicates by NotesAce equality.
                    if (AllNotesViews.ContainsKey(folder.Href) && AllNotesViews[folder.Href].IsFolder && !AllNotesViews[folder.Href].IsPrivate)
                    {
                        foreach (var authorAcl in GetAuthorAndAboveAcl())
                        {
                            if (!notesAces.Contains(authorAcl)) notesAces.Add(authorAcl);
                        }
                    }
                }

                // Explicit authors are given
                if (folderUpdaters.Count > 0)
                {
                    // Only public folders known in the views lookup get the explicit authors
                    if (AllNotesViews.ContainsKey(folder.Href) && AllNotesViews[folder.Href].IsFolder && !AllNotesViews[folder.Href].IsPrivate)
                    {
                        // add the updater ACLs without duplicates
                        foreach (var folderACL in GetFolderACLByName(folderUpdaters))
                        {
                            if (!notesAces.Contains(folderACL)) notesAces.Add(folderACL);
                        }
                    }
                }
            }

            // Same conversion as for items: group entries that are database roles are expanded
            // with their members, and all other entries map one-to-one.
            var aces1 = new AccessControlList();
            foreach (NotesAce notesAce in notesAces)
            {
                if (_psi.StopSignaled)
                {
                    break;
                }

                if (_psi.PausedSignaled)
                {
                    WaitOne(); // wait for pause to cancel
                }

                if (notesAce.EntityType == AclEntityType.Group && _notesDatabase.RolesUserCollection.ContainsKey(notesAce.Name))
                {
                    ulong permissionMask;
                    Group group = (Group)GetSecurityEntity(notesAce, out permissionMask);
                    AddGroupMembers(group);
                    aces1.AddEntry(new AccessControlEntry(permissionMask, group));
                }
                else
                {
                    aces1.AddEntry(NotesAceToEcmAce(notesAce));
                }
            }
            var parent1 = folder.Parent;
            if (parent1 != null)
            {
                // A folder whose entries match its parent's entry for entry, in order, is flagged
                // to inherit; the root folder has no parent and is never flagged.
                if (parent1.ACL != null && CompareItemACLWithParent(parent1.ACL, aces1))
                {
                    folder.InheritSecurity = (true); // Inherit parent permissions
                    return aces1;
                }
            }
            return aces1;
        }

        /// <summary>
        /// Each name has its Notes user header stripped before lookup. Names present in the
        /// database ACL reuse that entry; others get a fresh reader entry from
        /// NotesUtils.GetReaderACE. Duplicate names yield duplicate entries, and the result keeps
        /// the input order.
        /// </summary>
        private ICollection<NotesAce> GetFolderACLByName(IEnumerable<string> readers)
        {
            var notesAceReadersCollection = new List<NotesAce>();
            foreach (string reader in readers)
            {
                // strip of the NoesUserHeaders
                var cleanReaders = NotesUtils.StripLotusNotesUserHeaders(reader);
                if (!_notesDatabaseAcl.ContainsKey(cleanReaders))
                {
                    notesAceReadersCollection.Add(NotesUtils.GetReaderACE(cleanReaders, false));
                }
                else
                {
                    notesAceReadersCollection.Add(_notesDatabaseAcl[cleanReaders]);
                }
            }
            return notesAceReadersCollection;
        }

        /// <summary>
        /// Computed once from the database ACL and kept in _notesReadersAndAboveAcl; later calls
        /// return the same list instance, so callers that add to the result must copy it first. The
        /// threshold test relies on AclAccessLevel values rising with access.
        /// </summary>
        private ICollection<NotesAce> GetReaderAndAboveAcl()
        {
            if (_notesReadersAndAboveAcl != null) return _notesReadersAndAboveAcl;
            _notesReadersAndAboveAcl = new List<NotesAce>();
            foreach (var notesAce in _notesDatabaseAcl.Values)
            {
                if (notesAce.AccessLevel >= AclAccessLevel.Reader)
                {
                    _notesReadersAndAboveAcl.Add(notesAce);
                }
            }
            return _notesReadersAndAboveAcl;
        }

        /// <summary>
        /// Same caching pattern as GetReaderAndAboveAcl, with Author as the threshold and
        /// _notesAuthorsAndAboveAcl as the cache.
        /// </summary>
        private IEnumerable<NotesAce> GetAuthorAndAboveAcl()
        {
            if (_notesAuthorsAndAboveAcl != null) return _notesAuthorsAndAboveAcl;
            _notesAuthorsAndAboveAcl = new List<NotesAce>();
            foreach (NotesAce notesAce in _notesDatabaseAcl.Values)
            {
                if (notesAce.AccessLevel >= AclAccessLevel.Author)
                {
                    _notesAuthorsAndAboveAcl.Add(notesAce);
                }
            }
            return _notesAuthorsAndAboveAcl;
        }

        /// <summary>
        /// Pairs the User or Group built from the Notes entry with the permission mask derived from
        /// its capability flags.
        /// </summary>
        private AccessControlEntry NotesAceToEcmAce(NotesAce notesAce)
        {
            ulong permissionMask;
            SecurityEntity securityEntity = GetSecurityEntity(notesAce, out permissionMask);
            return new AccessControlEntry(permissionMask, securityEntity);
        }

        /// <summary>
        /// Users and groups are identified only by their Notes name, which fills every identifying
        /// field of the new object.
        /// </summary>
        private static SecurityEntity GetSecurityEntity(NotesAce notesAce)
        {
            return notesAce.EntityType == AclEntityType.User ? (SecurityEntity)new User(notesAce.Name, notesAce.Name, notesAce.Name, notesAce.Name) : new Group(notesAce.Name, notesAce.Name, notesAce.Name);
        }

        /// <summary>
        /// Each Notes capability flag sets its own permission bit, starting from zero. For example,
        /// an entry that can create and delete documents but has no other flag gets
        /// PermissionCreateDocuments.Mask | PermissionDeleteDocuments.Mask. The access level itself
        /// is not encoded in the mask; only these flags are.
        /// </summary>
        private SecurityEntity GetSecurityEntity(NotesAce notesAce, out ulong permissionMask)
        {
            SecurityEntity res = GetSecurityEntity(notesAce);
            permissionMask = 0;
            if (notesAce.CanCreateNotes)
            {
                permissionMask |= PermissionCreateDocuments.Mask;
            }
            if (notesAce.CanDeleteNotes)
            {
                permissionMask |= PermissionDeleteDocuments.Mask;
            }
            if (notesAce.CanCreatePersonalAgents)
            {
                permissionMask |= PermissionCreatePrivateAgents.Mask;
            }
            if (notesAce.CanCreatePersonalFolders)
            {
                permissionMask |= PermissionCreatePersonalFoldersViews.Mask;
            }

            if (notesAce.CanCreateSharedViewAndFolders)
            {
                permissionMask |= PermissionCreateSharedFoldersViews.Mask;
            }
            if (notesAce.CanCreateLotusScript)
            {
                permissionMask |= PermissionCreateLotusScriptJavaAgents.Mask;
            }
            if (notesAce.CanReadPublicNotes)
            {
                permissionMask |= PermissionReadPublicDocuments.Mask;
            }
            if (notesAce.CanWritePublicNotes)
            {
                permissionMask |= PermissionWritePublicDocuments.Mask;
            }
            if (notesAce.CanReplicateOrCopyDatabase)
            {
                permissionMask |= PermissionReplicateOrCopyDocuments.Mask;
            }
            return res;
        }

        #endregion

        #region IEcmXmlStoreExporter and IEcmFilteringExporter Members

        /// <summary>
        /// All work happens in BuildNotesItemAcl, including setting the item's InheritSecurity
        /// flag.
        /// </summary>
        public AccessControlList GetItemACL(Item item)
        {
            return BuildNotesItemAcl(item);
        }

        /// <summary>
        /// All work happens in BuildNotesFolderAcl, including setting the folder's InheritSecurity
        /// flag.
        /// </summary>
        public AccessControlList GetFolderACL(Folder folder)
        {
            return BuildNotesFolderAcl(folder);
        }

        /// <summary>
        /// Resolves an entity id first from the session cache, then from the database ACL, and only
        /// then by opening the database for a direct ACL lookup. A looked-up entry is cached under
        /// its Notes name, so later requests for that name skip the database.
        /// </summary>
        public SecurityEntity GetEntityDetails(string id)
        {
            NotesAce notesAce;
            // look to see if we already have the ACL for this entity in the session
            if (_notesEntitiesCollection.TryGetValue(id, out notesAce) || _notesDatabaseAcl.TryGetValue(id, out notesAce))
            {
                return GetSecurityEntity(notesAce);
            }

            // We don't have it in our dictionary or in our session, so we need to look it up.
            // This shouldn't happen except for the rare case where a group has an item with its documents/folders access is set to explicitly to exclude that group.
            notesAce = GetNotesEntityACL(id);
            SecurityEntity securityEntity = GetSecurityEntity(notesAce);
            _notesEntitiesCollection.Add(notesAce.Name, notesAce);
            return securityEntity;
        }

        /// <summary>
        /// Group ids may carry a "Group:" prefix, which is removed before matching, e.g.
        /// "Group:Editors" becomes "Editors". Members are read from the database role collection,
        /// and members absent from the database ACL are skipped. Member groups are added as Group
        /// objects without their own members being expanded.
        /// </summary>
        public void AddGroupMembers(Group group)
        {
            string groupName = group.Id;
            if (groupName.StartsWith("Group:"))
            {
                groupName = groupName.Substring(6);
            }
            if (_notesDatabase.RolesUserCollection != null && _notesDatabase.RolesUserCollection.ContainsKey(groupName))
            {
                var childrenList = _notesDatabase.RolesUserCollection[groupName];
                foreach (string child in childrenList)
                {
                    NotesAce notesAce;
                    if (_notesDatabaseAcl.TryGetValue(NotesUtils.StripLotusNotesUserHeaders(child), out notesAce))
                    {
                        if (notesAce.EntityType == AclEntityType.User)
                        {
                            group.AddUser((User)GetSecurityEntity(notesAce));
                        }
                        else
                        {
                            group.AddGroup((Group)GetSecurityEntity(notesAce));
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Opens a Notes Database only for the function of grabbing ACL information.
        /// Closes it immediately so that we don't hold up the Notes database during the entire extraction phase.
        /// if we are already connected, it doesnt do anything except give you back the ACL. If we are not connected, it connects, gets the ACL, then disconnects.
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public NotesAce GetNotesEntityACL(string userName)
        {
            // The handle returned by OpenNotesDb decides whether CloseNotesDb runs in the finally
            // block. A failed open therefore triggers no close, and a successful open is closed
            // even when the lookup throws.
            IntPtr pAcl = _notesDatabase.OpenNotesDb();

            try
            {
                return (NotesUtils.ACLLookup(_notesDatabase.GetDBReadAclHandle(), userName));
            }
            finally
            {
                if (pAcl != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }
            }
        }

        /// <summary>
        /// Lists count as equal only when they have the same count and, position by position, the
        /// same entity id and permission mask; both lists are walked in their stored order. A stop
        /// signal ends the walk early, after which the method returns true.
        /// </summary>
        public bool CompareItemACLWithParent(AccessControlList parentAcls, AccessControlList itemAcls)
        {
            if (parentAcls.Count != itemAcls.Count)
            {
                return false;
            }
            var parentsAceEnumerator = parentAcls.Entries.GetEnumerator();
            var itemAceEnumerator = itemAcls.Entries.GetEnumerator();
            while (parentsAceEnumerator.MoveNext() && itemAceEnumerator.MoveNext())
            {
                if (_psi.StopSignaled)
                {
                    break;
                }

                if (_psi.PausedSignaled)
                {
                    WaitOne(); // wait for pause to cancel
                }
                if (parentsAceEnumerator.Current.EntityId != itemAceEnumerator.Current.EntityId)
                {
                    return false;
                }
                if (parentsAceEnumerator.Current.PermissionMask != itemAceEnumerator.Current.PermissionMask)
                {
                    return false;
                }
            }
            return true;
        }

        #region Filter

        /// <summary>
        /// Constant true: this exporter always reports that it supports filtering.
        /// </summary>
        public bool SupportsFiltering
        {
            get { return true; }
        }

        /// <summary>
        /// Constant true: this exporter always reports that it supplies its own filter fields,
        /// built by GetFilterFields.
        /// </summary>
        public bool SupplyFilters
        {
            get { return true; }
        }

        /// <summary>
        /// Five built-in fields come first, then one property per element of the
        /// customFilterPropertySection configuration section. A missing section adds nothing. An
        /// error while reading the section is logged and the built-in fields are still returned. An
        /// element that cannot be converted is skipped.
        /// </summary>
        public PropertySet GetFilterFields()
        {
            var filterProperties = new PropertySet("filter", "Filter");
            filterProperties.AddProperty(CreatedProperty);
            filterProperties.AddProperty(CreatedByProperty);
            filterProperties.AddProperty(ModifiedProperty);
            filterProperties.AddProperty(ModifiedByProperty);
            filterProperties.AddProperty(LotusNotesNoteIDProperty);

            try
            {
                if (ConfigurationManager.GetSection("customFilterPropertySection") is CustomFilterSection customPropertiesSection)
                {
                    // add custom properties
                    foreach (FilterPropertyElement element in customPropertiesSection.FilterProperties)
                    {
                        Property customProperty = CreateCustomFilterProperty(element);

                        if (customProperty != null)
                        {
                            filterProperties.AddProperty(customProperty);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(LogLevel.Error, LogName, "Failed to load the custom filter in Exporter.", ex);
            }

            return filterProperties;
        }

        /// <summary>
        /// Produces a single equality filter on the item's Id, e.g. an item with Id 42 gives
        /// &lt;Filter PropertyId="Id" PropertyName="ID" PropertyType="ShortText"
        /// Operator="Equals"&gt;&lt;Values&gt;&lt;Value&gt;42&lt;/Value&gt;&lt;/Values&gt;&lt;/Filter&gt;.
        /// The XmlDocument only creates the elements; nothing is appended to it.
        /// </summary>
        public string GetFilterXmlForItem(Item item)
        {
            // creates an xml snippet for folders or items used to set up the filtering in connector
            var doc = new XmlDocument();
            XmlElement filterElement = doc.CreateElement("Filter");
            filterElement.SetAttribute("PropertyId", "Id");
            filterElement.SetAttribute("PropertyName", "ID");
            filterElement.SetAttribute("PropertyType", "ShortText");
            filterElement.SetAttribute("Operator", "Equals");
            XmlElement filterValueElement = doc.CreateElement("Values");
            XmlElement filterValueValueElement = doc.CreateElement("Value");
            filterValueValueElement.InnerText = item.GetPropertyValue("Id").ToString();
            filterValueElement.AppendChild(filterValueValueElement);
            filterElement.AppendChild(filterValueElement);
            return filterElement.OuterXml;
        }

        /// <summary>
        /// Creates a Talnelio.Common.EcmExporter.Property object from a FilterPropertyElement.
        /// </summary>
        /// <param name="element">The element which defines the properties.</param>
        /// <returns>A new Talnelio.Common.EcmExporter.Property object.</returns>
        private Property CreateCustomFilterProperty(FilterPropertyElement element) 
        {
            try
            {
                // The type name is parsed case-sensitively against PropertyType. An unknown name
                // throws, is logged below, and the method returns null, which GetFilterFields
                // skips.
                PropertyType type = (PropertyType)Enum.Parse(typeof(PropertyType), element.Type, false);
                
                // if this is a dropdown, we need to add the choices
                if (element.Choices.Count > 0)
                {
                    // Elements with choices become a choice-list property whose values are the
                    // configured choice strings, in configuration order.
                    var choices = new List<object>();

                    foreach (ChoiceElement choiceElement in element.Choices)
                    {
                        choices.Add(choiceElement.choice);
                    }

                    return (new Property(element.Id, element.Name, type, choices.ToArray()));
                }
                
                return (new Property(element.Id, element.Name, type));
            }
            catch (Exception ex)
            {
                Log.WriteLine(LogLevel.Error, LogName, "Failed to create Custom Property {0} for the filter.", element.Name, ex);
            }
            return null;
        }

        #endregion

        /// <summary>
        /// This provides additional temp info about a node for the node extraction. Not used in current implementation.
        /// </summary>
        /// <param name="folder">The node in question (can be anything, actually).</param>
        public void GetFolder(Folder folder)
        {
        }

        /// <summary>
        /// The lite variant does exactly the same work as GetSubFolders.
        /// </summary>
        public Folder[] GetSubFoldersLite(Folder parent)
        {
            return GetSubFolders(parent);
        }

        /// <summary>
        /// Child folders are derived, not read: every view whose full path lies under the parent's
        /// path contributes its next path segment as a folder. Folders already attached to the
        /// parent are returned directly, except that a pending large-folder split is applied to
        /// them first.
        /// </summary>
        public Folder[] GetSubFolders(Folder parent)
        {
            if (parent.HasChildFolders)
            {
                // When a split is pending, cached children are dropped unless this call is
                // recursive or the parent is itself a split folder. SplitLargeFolder then runs,
                // which also clears the pending flag.
                if (_largerFolderIsBeingProcessed)
                {
                    if (!_isRecursive && !_splittedSubFolders.Contains(parent.Href)) {
                        parent.ChildFolders.Clear();
                    }
                    var parentChildFolders = parent.ChildFolders;
                    SplitLargeFolder(parent, parentChildFolders);
                    _isRecursive = false;
                    return parentChildFolders.ToArray();
                }
                return parent.ChildFolders.ToArray();
            }

            // If the node extraction thread ID isn't stored in the list, re-initiate it.
            if (!_notesAppThreadIdList.Contains(Thread.CurrentThread.ManagedThreadId))
            {
                ReInitializeNotesAppThread();
            }

            // Check if Hidden Views are to be processed, and if there are visible folders present under hidden folders in Notes
            bool isHiddenViewsFolder = _customOptions.ExtractHiddenViews && string.Compare(parent.Path, _notesDatabase.Name, true) == 0;



            // The list of child folders for this parent - which we will return.
            List<Folder> childFolders = new List<Folder>();

            // parentFullPath is the parent's path relative to the database, with backslashes and a
            // trailing backslash, in the same form as NotesView.FullPath so prefix matching works.
            // The root, identified by an empty Href or the root GUID, maps to an empty string,
            // which every view path starts with.
            string parentFullPath;
            if (parent.Href == "" || string.Compare(_rootFolderGuid, parent.Href, true) == 0)
            {
                parentFullPath = "";
                // At the root with hidden-view extraction on, a container folder is added whose
                // Href is HIDDEN_VIEWS_FOLDERS; later calls recognise its children by that Href
                // prefix. _hiddenFolderHref receives a fresh GUID each time root children are
                // built.
                if (_customOptions.ExtractHiddenViews && string.Compare(parent.Path, _notesDatabase.Name, true) == 0)
                {
                    Folder hiddenFolder = new NotesEcmFolder(parent, HIDDEN_VIEWS_FOLDERS, HIDDEN_VIEWS_FOLDERS, FolderPropertySet, null);
                    _hiddenFolderHref = Guid.NewGuid().ToString();
                    AddPropertyValue(hiddenFolder, TitleProperty, HIDDEN_VIEWS_FOLDERS);
                    childFolders.Add(hiddenFolder);
                }
            }
            else
            {
                if (parent.Path.StartsWith(_notesDatabase.Name))
                {
                    // The database name and its separator are cut off, e.g. database "mail.nsf"
                    // and parent path "mail.nsf/Projects/Active" give "Projects\Active\".
                    parentFullPath = parent.Path.Substring(_notesDatabase.Name.Length + 1).Replace('/', '\\') + "\\";
                }
                else
                {
                    parentFullPath = parent.Path.Replace('/', '\\') + "\\";
                }
            }

            // dictionary for storing sub folder names and to help in deciding unique sub folders
            var subFolderNames = new Dictionary<string, string>();

            // Views are visited in dictionary order. The first view to produce a given segment
            // name decides that folder's href and properties, and later views with the same
            // segment, compared case-insensitively, are ignored.
            foreach (NotesView view in AllNotesViews.Values)
            {
                if (_psi.StopSignaled)
                {
                    break;
                }

                if (_psi.PausedSignaled)
                {
                    WaitOne(); // wait for pause to cancel
                }

                // If Views are set to be Extracted as Folders OR if the view currently in question is a Folder
                if (_customOptions.ExtractViewsAsFolders || view.IsFolder)
                {
                    // Find whether this view should go in the "Hidden Views & Folders" container, whether the
                    // view is set to be extracted as a folder or not.
                    bool shouldGoInHiddenFolders = ShouldGoInHiddenFolders(view);

                    // Either hidden views are extracted, or the view is neither hidden nor to be put in the hidden container
                    if (_customOptions.ExtractHiddenViews || (!shouldGoInHiddenFolders && !view.IsHidden))
                    {
                        // At the root with hidden extraction on, views bound for the hidden
                        // container are skipped here because they appear under the container
                        // instead; the next check does the reverse inside the container, listing
                        // only those views.
                        if (!(isHiddenViewsFolder && shouldGoInHiddenFolders ))
                        {
                            if (!(parent.Href.StartsWith(HIDDEN_VIEWS_FOLDERS) && !shouldGoInHiddenFolders))
                            {
								// Standard View/Folder
                                string fullPath = view.FullPath;

								// If it's a child view of Hidden Views & Folders Intermediate Folder
                                if(parent.Href.StartsWith(HIDDEN_VIEWS_FOLDERS))
                                {
                                    // Inside the container, view paths are prefixed with the
                                    // container name so they line up with parentFullPath, which
                                    // already includes that name.
                                    fullPath = "Hidden views & folders\\" + fullPath;
                                }

								// Parent is not the hidden views container, but the view should go in there.
                                if (shouldGoInHiddenFolders && string.Compare(parentFullPath, "Hidden views & folders\\", StringComparison.OrdinalIgnoreCase) != 0  )
                                {
                                    // Deeper below the container the parent's Href no longer
                                    // starts with HIDDEN_VIEWS_FOLDERS, so the prefix is added
                                    // here instead whenever the view belongs in the container and
                                    // the parent is not the container itself.
                                    fullPath = "Hidden views & folders\\" + fullPath;
                                }
                                if (fullPath.StartsWith(parentFullPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    // Keeps only the next path segment. For example,
                                    // parentFullPath "Projects\" and view path
                                    // "Projects\Active\Open" give the remainder "Active\Open" and
                                    // the dirName "Active". For a view directly under the parent,
                                    // no backslash is left, and its whole remainder becomes the
                                    // name.
                                    string dirName = fullPath.Substring(parentFullPath.Length);
                                    int separ = dirName.IndexOf('\\');
                                    if (separ >= 0)
                                    {
                                        dirName = dirName.Substring(0, separ);
                                    }
                                    bool isSyntheticFolder = false;
                                    // For an intermediate segment, a view whose own path is
                                    // exactly that segment means a real folder exists, so the
                                    // folder is created from that view rather than as a synthetic
                                    // one. Without such a view, the folder is synthetic and gets a
                                    // new GUID as its Href, which also gives it an empty ACL in
                                    // BuildNotesFolderAcl.
                                    if (separ >= 0 && !subFolderNames.ContainsKey(dirName.ToLower()))
                                    {
                                        NotesView existingView = GetNotesViewByFullPath(parentFullPath + dirName);
                                        if(existingView != null) continue;
                                        isSyntheticFolder = true;
                                    }

                                    if (!subFolderNames.ContainsKey(dirName.ToLower()))
                                    {
                                        subFolderNames.Add(dirName.ToLower(), dirName.ToLower());
                                        NotesView nView = null;
                                        string folderHref;
                                        if (isSyntheticFolder)
                                        {
                                            folderHref = Guid.NewGuid().ToString();
                                        }
                                        else
                                        {
                                            // We store the NotesViewId (Last 8 HEX characters of Universal Id) in the folder.Href field
                                            nView = view;
                                            folderHref = view.ViewNoteID;
                                        }
                                        //The foldername is unique. add the folder info.
                                        
                                        //As of now it is known that not all NotesViewIds are unique.
                                        // so if we look up a Folder in the Notes formula Bar by link, and this value is
                                        // the one that is used, without any other verification, there is a small possibility
                                        // that in less than 1% of cases, the wrong item (this folder) is shows up on top.
                                        // if more complex verification is needed, remove the notesViewId from folder.Href and just set it to " "
                                        // the other Properties are for guesstimating the linking to the item being opened.

                                        Folder folder = new NotesEcmFolder(parent, dirName, folderHref, FolderPropertySet, nView);
                                        AddPropertyValue(folder, TitleProperty, dirName);
                                        // A synthetic folder takes its modifier, language and
                                        // hidden/private flags from the descendant view that
                                        // produced it, since it has no view of its own.
                                        AddPropertyValue(folder, ModifiedByProperty, view.ModifiedBy);
                                        AddPropertyValue(folder, LanguageProperty, view.Language);
                                        AddPropertyValue(folder, IsHiddenProperty, view.IsHidden);
                                        AddPropertyValue(folder, IsPrivateProperty, view.IsPrivate);
                                        AddPropertyValue(folder, NotesIdentifierProperty, view.Identifier);
                                        AddPropertyValue(folder, ItemExtractionModeProperty, ItemExtractionMode);

                                        childFolders.Add(folder);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // A split runs here only for a large folder that is not itself a sub folder of one,
            // and the split folders are appended after the derived children.
            bool splitCorrectly = _largerFolderIsBeingProcessed && !_subFolderOfLargerFolderBeingProcessed;
            if (splitCorrectly)
            {
                List<Folder> newChildFolders = SplitLargeFolder(parent, childFolders);
                childFolders.AddRange(newChildFolders);
            }

            // InfoPath image folders are added only when no split happened in this call. Below the
            // root, the parent must be a split folder or have a view holding notes. At the root,
            // they are added when views are not exported as folders or the database has no view.
            if (_customOptions.ExtractAsInfoPathDocument && !splitCorrectly)
            {
                if (!(parent is NotesImageFolder))
                {
                    if (string.Compare(parent.Path, _notesDatabase.Name, true) != 0)
                    {
                        var parentEcmFolder = (NotesEcmFolder)parent;
                        if (_splittedSubFolders.Contains(parent.Href) || (parentEcmFolder.NotesView != null && parentEcmFolder.NotesView.NotesCountInView > 0))
                        {
                            AddInfoPathImageRootFolder(childFolders, parent);
                        }
                    }
                    else
                    {
                        if (!_customOptions.ExtractViewsAsFolders || !DbHasView)
                        {
                            AddInfoPathImageRootFolder(childFolders, parent);
                        }
                    }
                }
                else
                {
                    NotesImageFolder parentNotesImageFolder = (NotesImageFolder)parent;

                    // An image root folder with no derived children returns the image folders from
                    // AddNotesImageFolders in place of the empty list.
                    if (parentNotesImageFolder.IsRootImageFolder && childFolders.Count == 0)
                    {
                        return AddNotesImageFolders(parent);
                    }
                }
            }

            return childFolders.ToArray();
        }

        /// <summary>
        /// Creates _splitedFoldersCount sibling folders under the parent, named parentName_1,
        /// parentName_2 and so on. Each gets a new GUID Href, recorded in _splittedSubFolders so
        /// later calls treat it as a split folder. The pending-split flag is cleared at the end
        /// even if a stop cut the loop short.
        /// </summary>
        private List<Folder> SplitLargeFolder(Folder parentFolder, List<Folder> childFolders)
        {
            List<Folder> newChildFolders = new List<Folder>(0);
            var childs = childFolders.ToArray();
            for (int idx = 0; idx < _splitedFoldersCount; idx++)
            {
                if (_psi.StopSignaled)
                {
                    break;
                }

                if (_psi.PausedSignaled)
                {
                    WaitOne(); // wait for pause to cancel
                }

                NotesView parentView = null;
                if (parentFolder is NotesEcmFolder)
                {
                    parentView = ((NotesEcmFolder)parentFolder).NotesView;
                }
                
                string newFolderHref = Guid.NewGuid().ToString();
                // Name uniqueness is checked against the children that existed before the split,
                // not against split folders created in earlier turns of this loop.
                string newFolderName = GetUniqueFolderName(parentFolder.Name, idx + 1, new List<Folder>(childs));
                Folder newFolder = new NotesEcmFolder(parentFolder, newFolderName, newFolderHref, FolderPropertySet, parentView);
                AddPropertyValue(newFolder, TitleProperty, newFolderName);
                // Metadata comes from the parent's view when it has one; otherwise the database's
                // created and modified dates, converted to UTC, are used when present.
                if (parentView != null)
                {
                    AddPropertyValue(newFolder, ModifiedByProperty, parentView.ModifiedBy);
                    AddPropertyValue(newFolder, LanguageProperty, parentView.Language);
                    AddPropertyValue(newFolder, IsHiddenProperty, parentView.IsHidden);
                    AddPropertyValue(newFolder, IsPrivateProperty, parentView.IsPrivate);
                }
                else
                {
                    if (_notesDatabase.CreatedDate != null)
                    {
                        if (_notesDatabase.CreatedDate != null) AddPropertyValue(newFolder, CreatedProperty, TimeZoneConverter.ConvertToUtc(_notesDatabase.CreatedDate.Value));
                    }
                    if (_notesDatabase.ModifiedDate != null)
                    {
                        if (_notesDatabase.ModifiedDate != null) AddPropertyValue(newFolder, ModifiedProperty, TimeZoneConverter.ConvertToUtc(_notesDatabase.ModifiedDate.Value));
                    }
                }

                _splittedSubFolders.Add(newFolderHref);
                newChildFolders.Add(newFolder);
            }
            _largerFolderIsBeingProcessed = false;

            return newChildFolders;
        }

        private static string GetUniqueFolderName(string parentName, int index, List<Folder> folders)
        {
            // The index is appended again for as long as a child already has the candidate name,
            // compared case-insensitively. For example, parent "Inbox" with index 2 gives
            // "Inbox_2", or "Inbox_2_2" if a child is already called "Inbox_2", and the scan then
            // repeats with the new candidate.
            var suffix = parentName + "_" + (index);
            bool existed = false;

            do
            {
                foreach (var childFolder in folders)
                {
                    if (String.Compare(childFolder.Name, suffix, true) == 0)
                    {
                        suffix = suffix + "_" + (index);
                        existed = true;
                        break;
                    }
                    existed = false;
                }
            } while (existed);

            return suffix;
        }

        /// <summary>
        /// Rebuilds the Notes session for the current thread. The server name is saved, the
        /// database and old app thread are disposed, and a new NotesAppThread is created. This
        /// thread's id is recorded so GetSubFolders does not reinitialise again on it.
        /// </summary>
        private void ReInitializeNotesAppThread()
        {
            _notesServer = _notesDatabase.Server;
            DisposeNotesDatabase();
            if (_notesAppThread != null)
            {
                _notesAppThread.Dispose();
            }
            _notesAppThread = new NotesAppThread();
            _notesFolderBrowserThreadId = Thread.CurrentThread.ManagedThreadId;
            if (!_notesAppThreadIdList.Contains(_notesFolderBrowserThreadId))
            {
                _notesAppThreadIdList.Add(_notesFolderBrowserThreadId);
            }

            // On failure, all thread state is reset, including the recorded ids, so the next call
            // on any thread reinitialises; the exception is reported and then passed on to the
            // caller.
            try
            {
                if (_notesDatabase == null)
                {
                    InitNotesDatabase();
                }
                if (_customOptions.EnableDocLinkRedirection && !string.IsNullOrEmpty(_customOptions.DocLinkRedirectorServerName))
                {
                    _notesDatabase.DocLinkRedirectorServerName = _customOptions.DocLinkRedirectorServerName;
                }
            }
            catch (Exception ex)
            {
                ReportError(ex, "Failed to initialize Notes Exporter.");
                _notesAppThread.Dispose();
                _notesAppThread = null;
                _notesApplicationThreadId = -1;
                _notesAppThreadIdList.Clear();
                throw; // rethrow
            }
        }


        #endregion

        #region Private

        /// <summary>
        /// Gets a Notes view whose FullPath is that given.
        /// </summary>
        /// <param name="fullPath">The path to the Notes view.</param>
        /// <returns>A Notes view whose FullPath method is the given method. If none are found, returns null.</returns>
        private NotesView GetNotesViewByFullPath(string fullPath)
        {
            // Linear, case-insensitive scan; when several views match, the first in dictionary
            // order wins.
            foreach (NotesView nView in AllNotesViews.Values)
            {
                if (String.Compare(nView.FullPath, fullPath, true) == 0)
                {
                    return nView;
                }
            }
            return null;
        
        }

        /// <summary>
        /// Determines whether the view should be put into the Hidden Views & Folders folder container.
        /// </summary>
        /// <param name="view">The NotesView to determine whether or not it needs to go there.</param>
        /// <returns>True if we need it to be in said container. False if not.</returns>
        private bool ShouldGoInHiddenFolders(NotesView view)
        {
            // Cases in order: a path not starting with an opening parenthesis stays out; a
            // single-part path such as "(Draft" with no closing parenthesis stays out; a first
            // part such as "(Lookup)" puts the view in the container, including a path like
            // "(Lookup)\Keys".
            if (!view.FullPath.StartsWith("("))
            {
                return false;
            }
            if (view.GetPathParts().Length == 1 && view.GetPathParts()[0].StartsWith("(") && !view.GetPathParts()[0].EndsWith(")"))
            {
                return false;
            }
            if (view.GetPathParts()[0].StartsWith("(") && view.GetPathParts()[0].EndsWith(")"))
            {
                return true;
            }
            // A first part such as "(Tools" followed by more parts goes in the container unless
            // another view's full path equals that first part; for example, a view named "(Tools"
            // keeps "(Tools\Sub" out of it.
            if (view.FullPath.StartsWith("("))
            {
                foreach (NotesView nView in AllNotesViews.Values)
                {
                    if (nView != view && String.Compare(nView.FullPath, view.GetPathParts()[0], true) == 0)
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }
        #endregion
    }
}
