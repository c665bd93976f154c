using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;

using Talnelio.Common.EcmExporter;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.EcmNotesExporter.EcmItems;
using Talnelio.Common.EcmNotesExporter.RTFHandler;
using Talnelio.Common.ExecutionReport;



namespace Talnelio.Common.EcmNotesExporter {
	public partial class LotusNotesExporter : PauseAndResume, IEcmXmlStoreExporter, ITemplatesProvider {

		#region Private methods

		private Item[] GetFolderItemsByView(Folder parent, NotesView view, ICollection<PropertyValuePair> filters, bool useORcondtion, int numberOfItems) {
			List<Item> result = new List<Item>();
			_allDocumentsInView = new Dictionary<string, NotesDocument>();
			Dictionary<string, string> docsIDToFileName = new Dictionary<string, string>(0, StringComparer.InvariantCultureIgnoreCase);

			bool selectedAllFormsOnSearch;
			var allDocsInView = GetFolderItemsList(parent, view, out selectedAllFormsOnSearch);

			int maxVersions = GetMaxDocumentVersion(allDocsInView);

			// Narrowing runs only when all forms were selected but not every form has a custom
			// entry. A document stays if any of its forms is known and exported. A stop signal
			// ends its check and drops it.
			if(selectedAllFormsOnSearch && _customOptions.FormFieldNameEntries.Count != _notesDatabase.Forms.Count) {
				allDocsInView = allDocsInView.FindAll(doc => {
					foreach(string docForm in doc.AllForms) {
						if(_psi.StopSignaled)
							break;
						//pause if need to pause
						if(_psi.PausedSignaled)
							WaitOne();

						//Custom Forms
						NotesForm docNotesForm;
						if(_allNotesForms.TryGetValue(docForm, out docNotesForm)) {
							if(IsExportedForm(docNotesForm))
								return true;
						}
					}
					return false;
				});
			}

			// With useORcondtion, a missing field skips that filter and the first match accepts,
			// so a document matching none is rejected. Without it, every filter field must exist
			// and match. A stop signal breaks out and returns whether anything has matched so far.
			if(filters != null && filters.Count > 0) {
				allDocsInView = allDocsInView.FindAll(doc => {
					//normally needed in the or condition or if all properties do not exist
					bool atLeastOneHasValue = false;

					foreach(PropertyValuePair filter in filters) {

						//stop if stop was signaled
						if(_psi.StopSignaled)
							break;
						//pause if need to pause
						if(_psi.PausedSignaled)
							WaitOne();

						string propertyName = filter.Property.Id;

						if(useORcondtion && !doc.HasField(propertyName))
							continue;

						if(!doc.HasField(propertyName))
							return false;

						object documentFieldValue = doc.GetFieldValue(propertyName);
						//if it is rich text or author in lotus notes, we need to strip the user headers
						if(filter.Property.PropertyType == PropertyType.Text && documentFieldValue != null) {
							// Text filters compare against the value with the Notes user headers
							// stripped.
							documentFieldValue = NotesUtils.StripLotusNotesUserHeaders(documentFieldValue.ToString());
						}
						if(useORcondtion) {
							if(FilterHelpers.FilterItemValuePair(documentFieldValue, filter, this)) {
								return true;
							}
						} else {
							if(!FilterHelpers.FilterItemValuePair(documentFieldValue, filter, this)) {
								return false;
							}
							atLeastOneHasValue = true;
						}
					}

					return atLeastOneHasValue;
				});
			}

			//if no items to process return
			if(allDocsInView.Count > 0) {
				if(view == null) {
					Report(LogLevel.Medium, "Identified {0} document(s) out of the total retrieved to be processed.", allDocsInView.Count);
				} else {
					Report(LogLevel.Medium, "Identified {0} document(s) out of the total retrieved to be processed in view '{1}'.", allDocsInView.Count, view.FullPath);
				}
				Report(LogLevel.Medium, "Starting processing of retrieved document(s)...");
			} else {
				// With nothing to process, this returns before the database is opened, and no
				// postprocessing runs.
				return result.ToArray();
			}

			IntPtr hDB = IntPtr.Zero;
			IntPtr docHandle = IntPtr.Zero;
			_postPorocessingCount = 0;
			_notesToBeRendered = new List<string>(0);
			int renderedNotesBackMarkIndex = 0;

			try {
				//open the source database for documents
				hDB = _notesDatabase.OpenNotesDb();

				//create a temp store to be used to extract rich text attachments and render views if not already created
				if(String.IsNullOrEmpty(_tmpAttachmentStore) || (!String.IsNullOrEmpty(_tmpAttachmentStore) && !Directory.Exists(_tmpAttachmentStore))) {
					_tmpAttachmentStore = NotesTempStoreManager.GetFreeTmpStore();
				}

				int queuedMessageNumber = 0;
				int itemNumber = 0;
				// Small sets report in 5% steps, large ones every 100 documents.
				bool reportProgress20Percent = (allDocsInView.Count < MAXVIEWITEMS);

				foreach(var inViewDoc in allDocsInView) {
					//stop if stop was signaled
					if(_psi.StopSignaled)
						break;
					//pause if need to pause
					if(_psi.PausedSignaled)
						WaitOne();

					// -1 means no limit. The check runs once per document, and separate field
					// documents can add several entries each, so the array can end up longer than
					// numberOfItems.
					if((numberOfItems != -1) && (result.Count >= numberOfItems))
						break;

					if(reportProgress20Percent) {
						// A document is added to _allDocumentsInView only after it is fully
						// processed, so this counts finished documents in twentieths and reports
						// each step times 5. For 37 finished of 100, 20 * 37 / 100 = 7.4 truncates
						// to 7, giving "35%". Skipped or failed documents do not advance the
						// count.
						var precentage20 = (int)(20f * _allDocumentsInView.Count / allDocsInView.Count);
						if(precentage20 != queuedMessageNumber) {
							Report("Finished processing {0}% of items in folder", precentage20 * 5);
							queuedMessageNumber = precentage20;
						}
					} else {
						itemNumber++;
						if((itemNumber % 100) == 0)
							Report("Finished processing {0} items in folder", itemNumber);
					}

					try {
						PropertySet propertySet = GetDocumentPropertySet(inViewDoc);

						//duplicates with no rendering form
						//for example same documents are in two views "All docs by last modified", "All docs by alphabetical order"
						if(IsDuplicateForm(inViewDoc.Form)) {
							var renderinForm = inViewDoc.GetRenderingForm(_allNotesForms, GetDuplicateForms(inViewDoc.Form));
							if(!IsExportedForm(renderinForm))
								continue;
						}

						docHandle = inViewDoc.OpenNote(hDB);

						Item item = null;
						string docForm;
						string fileFieldName = GetFileFieldName(inViewDoc, out docForm);
						string fileName = GetFileName(inViewDoc, fileFieldName, docsIDToFileName);

						if(_customOptions.ExtractAsDataItem) {
							if(inViewDoc.HasRenderingForm(_allNotesForms)) {
								string version = string.Empty;
								if(!string.IsNullOrEmpty(inViewDoc.ParentVersionUNID)) {
									int documentIndex = _unidToDocuments[inViewDoc.ParentVersionUNID].IndexOf(inViewDoc) + 1;
									version = documentIndex.ToString();
									// documentIndex is the 1-based position in the group after
									// sorting with VersionComparer, and only the last maxVersions
									// positions pass this check. With 5 versions and maxVersions
									// 2, positions 1 to 3 give 4, 3 and 2, all at least 2, so only
									// positions 4 and 5 are exported. A maxVersions of 0 turns the
									// limit off.
									if((maxVersions > 0) && ((((_unidToDocuments[inViewDoc.ParentVersionUNID]).Count) >= maxVersions) && (((_unidToDocuments[inViewDoc.ParentVersionUNID]).Count) - int.Parse(version) >= maxVersions)))
										continue;

									// The first version reached in this loop fixes the file name
									// for its whole group. Later versions with a different name
									// get their file field rewritten to it. The original-value
									// entry under their own name is removed, so the lookup further
									// down finds nothing for it.
									if(!(_unidToFileName.ContainsKey(inViewDoc.ParentVersionUNID))) {
										_unidToFileName[inViewDoc.ParentVersionUNID] = fileName;
									} else {//update the value filefieldname of each version with the value taken from first version.
										string firstVersionFileName = _unidToFileName[inViewDoc.ParentVersionUNID];
										if(!(String.IsNullOrEmpty(firstVersionFileName)) && (string.Compare(firstVersionFileName, fileName) != 0)) {
											inViewDoc.SetFileFieldValue(fileFieldName, firstVersionFileName);
											NotesUtils.OriginalFieldValues.Remove(fileName);
											fileName = firstVersionFileName;
										}
									}
								}

								item = new NotesDataItem(parent,
									fileName,
									version,
									inViewDoc,
									propertySet);
							} else {
								//data item
								if(_customOptions.ExtractDocsWithoutForm) {
									if(inViewDoc.HasField("LotusNotes.Form"))
										Report("Form '{0}' for the Notes document [Id: '{1}'] does not exist in the database. Exporting as dataitem.", inViewDoc.GetFieldValue("LotusNotes.Form"), inViewDoc.ID);
									else
										Report("No rendering form was found for the Notes document [Id: '{0}']. Exporting as dataitem.", inViewDoc.ID);

									item = new NotesDataItem(parent,
										fileName,
										inViewDoc,
										propertySet);
								} else {
									if(inViewDoc.HasField("LotusNotes.Form"))
										Report("Form '{0}' for the Notes document [Id: '{1}'] does not exist in the database. The document will not be exported.", inViewDoc.GetFieldValue("LotusNotes.Form"), inViewDoc.ID);
									else
										Report("No rendering form was found for the Notes document [Id: '{0}']. The document will not be exported.", inViewDoc.ID);

									continue;
								}
							}
						} else if(_customOptions.ExtractAsDocument) {
							if(inViewDoc.HasRenderingForm(_allNotesForms)) {
								string version = string.Empty;
								if(!string.IsNullOrEmpty(inViewDoc.ParentVersionUNID)) {
									int documentIndex = _unidToDocuments[inViewDoc.ParentVersionUNID].IndexOf(inViewDoc) + 1;
									version = documentIndex.ToString();
									// Same version limit as in the data-item branch: only the last
									// maxVersions positions of the sorted group are exported.
									if((maxVersions > 0) && ((((_unidToDocuments[inViewDoc.ParentVersionUNID]).Count) >= maxVersions) && (((_unidToDocuments[inViewDoc.ParentVersionUNID]).Count) - int.Parse(version) >= maxVersions)))
										continue;

									if(!(_unidToFileName.ContainsKey(inViewDoc.ParentVersionUNID))) {
										_unidToFileName[inViewDoc.ParentVersionUNID] = fileName;
									} else {//update the value filefieldname of each version with the value taken from first version.
										string firstVersionFileName = _unidToFileName[inViewDoc.ParentVersionUNID];
										if(!(String.IsNullOrEmpty(firstVersionFileName)) && (string.Compare(firstVersionFileName, fileName) != 0)) {
											inViewDoc.SetFileFieldValue(fileFieldName, firstVersionFileName);
											NotesUtils.OriginalFieldValues.Remove(fileName);
											fileName = firstVersionFileName;
										}
									}
								}



								item = new NotesDocumentItem(parent,
									fileName,
									version,
									inViewDoc,
									propertySet,
									GetFileExtention(_customOptions.DestinationFileType));

							} else {
								//data item
								if(_customOptions.ExtractDocsWithoutForm) {
									//data item
									if(inViewDoc.HasField("LotusNotes.Form"))
										Report("Form '{0}' for the Notes document [Id: '{1}'] does not exist in the database. Exporting as dataitem.", inViewDoc.GetFieldValue("LotusNotes.Form"), inViewDoc.ID);
									else
										Report("No rendering form was found for the Notes document [Id: '{0}']. Exporting as dataitem.", inViewDoc.ID);

									item = new NotesDataItem(parent,
										fileName,
										inViewDoc,
										propertySet);
								} else {
									if(inViewDoc.HasField("LotusNotes.Form"))
										Report("Form '{0}' for the Notes document [Id: '{1}'] does not exist in the database. The document will not be exported.", inViewDoc.GetFieldValue("LotusNotes.Form"), inViewDoc.ID);
									else
										Report("No rendering form was found for the Notes document [Id: '{0}']. The document will not be exported.", inViewDoc.ID);

									continue;
								}
							}
						} else {
							if(inViewDoc.HasRenderingForm(_allNotesForms)) {
								string version = string.Empty;

								if(!string.IsNullOrEmpty(inViewDoc.ParentVersionUNID)) {
									int documentIndex = _unidToDocuments[inViewDoc.ParentVersionUNID].IndexOf(inViewDoc) + 1;
									version = documentIndex.ToString();
									// This test needs more than maxVersions entries. The position
									// is at least 1, so a group of exactly maxVersions is kept
									// whole under either test, and the outcome matches the other
									// two branches.
									if((maxVersions > 0) && ((((_unidToDocuments[inViewDoc.ParentVersionUNID]).Count) > maxVersions) && (((_unidToDocuments[inViewDoc.ParentVersionUNID]).Count) - int.Parse(version) >= maxVersions)))
										continue;

									if(!(_unidToFileName.ContainsKey(inViewDoc.ParentVersionUNID))) {
										_unidToFileName[inViewDoc.ParentVersionUNID] = fileName;
									} else {//update the value filefieldname of each version with the value taken from first version.
										string firstVersionFileName = _unidToFileName[inViewDoc.ParentVersionUNID];
										if(!(String.IsNullOrEmpty(firstVersionFileName)) && (string.Compare(firstVersionFileName, fileName) != 0)) {
											inViewDoc.SetFileFieldValue(fileFieldName, firstVersionFileName);
											NotesUtils.OriginalFieldValues.Remove(fileName);
											fileName = firstVersionFileName;
										}
									}
								}

								// InfoPath items take the file name with ".XML" appended.
								item = new NotesInfoPathDocumentItem(parent,
									fileName + ".XML",
									version,
									inViewDoc,
									propertySet);
							} else if(_customOptions.ExtractDocsWithoutForm) {
								//data item
								if(inViewDoc.HasField("LotusNotes.Form"))
									Report("Form '{0}' for the Notes document Id: '{1}' does not exist in the database. Exporting as data-item.", inViewDoc.GetFieldValue("LotusNotes.Form"), fileName);
								else
									Report("No rendering form was found for item '{0}'. Exporting as data-item.", fileName);

								item = new NotesDataItem(parent,
									fileName,
									inViewDoc,
									propertySet);
							} else {
								if(inViewDoc.HasField("LotusNotes.Form"))
									Report("Form '{0}' for the Notes document Id: '{1}' does not exist in the database. The document will not be exported.", inViewDoc.GetFieldValue("LotusNotes.Form"), fileName);
								else
									Report("No rendering form was found for item '{0}'. The document will not be exported.", fileName);

								continue;
							}
						}

						//document attachments
						if(_attachmentsFetched.ContainsKey(inViewDoc.ID) == true) {
							inViewDoc.Attachments = _attachmentsFetched[inViewDoc.ID];
							if((_docsDuplicateAttachments != null) && (_docsDuplicateAttachments.ContainsKey(inViewDoc.NoteId.NoteID))) {
								inViewDoc.DuplicateAttachments = CloneDuplicateAttachmentQueue(_docsDuplicateAttachments[inViewDoc.NoteId.NoteID]);
							}
						} else {
							GetDocumentAttachments(inViewDoc);
							_attachmentsFetched[inViewDoc.ID] = inViewDoc.Attachments;
						}

						//If the NotesDocument is a response document, move it to the parents collection and push parents to database folder to be processed
						if(inViewDoc.GetFieldValue("$CSFLAGS") != null) {
							object csflags = inViewDoc.GetFieldValue("$CSFLAGS");

							//It is churious that $CSFLAGS is a different type when it has a value
							if(csflags == null)
								continue;

							if(csflags.ToString().Contains("c")) {
								continue;//Calendar item ndDelegated
							}

							if(csflags.ToString().Contains("i")) {
								if(_customOptions.ExtractAsDataItem) {
									CreateRecurringItem(item, inViewDoc, allDocsInView);
								}
							}

						} else if(IsCalendarItem(inViewDoc) && _customOptions.ExtractAsDataItem) {
							// Calendar entries without $CSFLAGS get their start and end times
							// converted to UTC.
							AddPropertyValue(item, StartTimeProperty,
								TimeZoneConverter.ConvertToUtc(Convert.ToDateTime(inViewDoc.GetFieldValue("STARTDATETIME"))));

							AddPropertyValue(item, EndTimeProperty,
								TimeZoneConverter.ConvertToUtc(Convert.ToDateTime(inViewDoc.GetFieldValue("EndDateTime"))));

						}

						//reset the attachments to be replaced by the NotesRTFHelper
						NotesRTFHandler.ResetDuplicateAttachments();

						//item properties
						GetItemProperties(item, inViewDoc);



						AddPropertyValue(item, TitleProperty, fileName);
						AddPropertyValue(item, NotesIdentifierProperty, inViewDoc.Identifier);
						AddPropertyValue(item, ParentFolderNameProperty, parent.Name);

						try {
							string originalValue;
							// The original file-name value is looked up under the final file name.
							// A failure here only warns, and the item is still exported.
							if(NotesUtils.OriginalFieldValues.TryGetValue(fileName, out originalValue)) {
								var fileNameField = inViewDoc.GetField(fileFieldName);

								if(fileNameField.HasExtField) {
									string extFileName;
									// When ProcessCustomTextField returns false but gives a
									// non-empty result, that result replaces the original value.
									if(((!ProcessCustomTextField(originalValue, fileNameField.ExtField, out extFileName)) && (!String.IsNullOrEmpty(extFileName)))) {
										originalValue = extFileName;
									}
								}
								Property fileNameOriginalProperty = item.PropertySet.GetPropertyById(RemoveSpecialCharacters(docForm) + "." + fileFieldName);
								if(fileNameOriginalProperty != null) {
									AddPropertyValue(item, fileNameOriginalProperty, originalValue);
								}
							}
						} catch(Exception ex) {
							ReportError(LogLevel.Low, ExecutionReportEntryType.Warning, ex, "Failed to extract original value for the property '{0}' of item '{1}' Note ID: '{2}'",
								docForm + "." + fileFieldName, inViewDoc.Title, inViewDoc.ID);

						}

						// The attachment-to-field map moves from the static handler to the item
						// and is cleared, so it cannot carry into the next document.
						if(item is NotesDataItem) {
							((item as NotesDataItem).AttachmentToFieldName) = NotesRTFHandler.AttachmentToFieldName;
							NotesRTFHandler.AttachmentToFieldName = null;
						}


						// Data items always get their attachments. Document items get them only
						// when attachments go to separate files.
						if((item is NotesDataItem) || _customOptions.ExtractAttachmentsAsSeparateFile) {
							GetAttachments(inViewDoc, item, parent, docsIDToFileName, result, _customOptions.ExtractAttachmentProperties);
						}

						if(item is NotesDataItem == false) {
							if(_customOptions.ExtractEachFieldAsDocument || _customOptions.ExtractOneFieldAsDocument) {
								//the total number of document with be "total number of fields + document" 
								if((_notesToBeRendered.Count - renderedNotesBackMarkIndex) > 0) {
									for(int k = renderedNotesBackMarkIndex; k < _notesToBeRendered.Count; k++) {
										//stop if stop was signaled
										if(_psi.StopSignaled)
											break;
										//pause if need to pause
										if(_psi.PausedSignaled)
											WaitOne();

										//field name in separat document
										string separateItemGroup = _notesToBeRendered[k].Substring(_notesToBeRendered[k].IndexOf("#") + 1);

										// The text after '#' is the field name. When fileName
										// equals the document ID, the entry itself with '#' turned
										// into '_' is used. Otherwise the field name is appended:
										// "Report" and entry "A#Body" give "Report_Body".
										string fileNameSepDoc = fileName;
										if(fileNameSepDoc.CompareTo(inViewDoc.ID) == 0) {
											//the main document doesn't have fileName in case view option is selected, replace the empty fileName with the field value
											fileNameSepDoc = _notesToBeRendered[k].Replace('#', '_');
										} else {
											fileNameSepDoc = fileNameSepDoc + "_" + separateItemGroup;
										}


										if(inViewDoc.HasField(separateItemGroup)) {
											PropertySet sepDocsPropertySet;
											if(_customOptions.ExtractParentDocumentProperties) {
												//create a property set of a separat doc based on the parent doc
												string propertySetID = "Separate Document Properties " + inViewDoc.Form;
												//as one form can contain several fields, that will be exported in seperate documents
												//those seperated documents should use the same propertyset
												if(!_idToPropertySet.TryGetValue(propertySetID, out sepDocsPropertySet)) {
													// One property set per form is built from the first
													// such document's properties and then cached. Later
													// documents of that form may carry properties it
													// lacks, and the catch below adds those on demand.
													sepDocsPropertySet = new PropertySet(propertySetID,
													                                     "Properties of a Separate Document",
													                                     false);
													foreach(var objProperty in item.PropertySet.Properties) {
														if(!sepDocsPropertySet.Contains(objProperty))
															sepDocsPropertySet.AddProperty(objProperty);
													}
													sepDocsPropertySet.AddProperty(ParentDocumentIDProperty);
													sepDocsPropertySet.AddProperty(ParentFormNameProperty);

													if(!sepDocsPropertySet.Contains(TitleProperty))
														sepDocsPropertySet.AddProperty(TitleProperty);

													_idToPropertySet.Add(propertySetID, sepDocsPropertySet);
													_propertySetsInUse.Add(sepDocsPropertySet);
												}

											} else {
												sepDocsPropertySet = SeparateDocumentPropertySet;
											}

											sepDocsPropertySet.DisplayNameProperty = TitleProperty;

											//iterating through a property set give a propertyvaluepair ...giving a property ... giving an unique id to Property

											Item itemSeperatedForSpecifiedFieldDoc = new NotesDocumentItem(parent,
											                                                               fileNameSepDoc,
											                                                               ((NotesDocumentItem)item).Version,
											                                                               inViewDoc,
											                                                               _notesToBeRendered[k],
											                                                               sepDocsPropertySet, GetFileExtention(_customOptions.DestinationFileType)
											                                                               );

											if(_customOptions.ExtractParentDocumentProperties) {
												foreach(var objFeilds in item.Properties) {
													//stop if stop was signaled
													if(_psi.StopSignaled)
														break;
													//pause if need to pause
													if(_psi.PausedSignaled)
														WaitOne();
													try {
														// The note ID is replaced with the entry text, so
														// each separate document gets its own ID instead of
														// the parent's.
														if(objFeilds.Property == LotusNotesNoteIDProperty)
															itemSeperatedForSpecifiedFieldDoc.AddPropertyValue(objFeilds.Property, _notesToBeRendered[k].Replace('#', '_'));
														else
															itemSeperatedForSpecifiedFieldDoc.AddPropertyValue(objFeilds);
													} catch(Exception) {
														// A property is added only when the set lacks it.
														// Otherwise the value is not copied and the failure
														// is only logged.
														if(itemSeperatedForSpecifiedFieldDoc.PropertySet.Contains(objFeilds.Property) == false) {
															//add the field to the propertyset of souce db
															itemSeperatedForSpecifiedFieldDoc.PropertySet.AddProperty(objFeilds.Property);

															//add value to the document
															itemSeperatedForSpecifiedFieldDoc.AddPropertyValue(objFeilds);
														}


														Log.WriteLine(LogLevel.Medium, typeof(LotusNotesExporter), "Failed to add value of property '{0}', propertyset '{1}', of document '{2}'",
														              objFeilds.Property.Title,
														              itemSeperatedForSpecifiedFieldDoc.PropertySet.Id,
														              itemSeperatedForSpecifiedFieldDoc.Href);
													}
												} //end foreach
											}


											itemSeperatedForSpecifiedFieldDoc.AddPropertyValue(TitleProperty, fileNameSepDoc);
											itemSeperatedForSpecifiedFieldDoc.AddPropertyValue(ParentFormNameProperty, docForm);
											itemSeperatedForSpecifiedFieldDoc.AddPropertyValue(ParentDocumentIDProperty, inViewDoc.ID);

											result.Add(itemSeperatedForSpecifiedFieldDoc);
										} //end if HasField
									} //end for K
								} //End if _notesToBeRendered.Count - renderedNotesBackMarkIndex) > 0

								//add item itself to the collection
								if(_customOptions.ExtractParentDocument) {
									result.Add(item);
								}
								renderedNotesBackMarkIndex = _notesToBeRendered.Count;
							} else
								result.Add(item);
						} else
							result.Add(item);

						// Documents are registered only after processing without error.
						// _allDocuments persists across calls, while _allDocumentsInView is
						// rebuilt on each call.
						if(!_allDocumentsInView.ContainsKey(inViewDoc.ID)) {
							_allDocumentsInView.Add(inViewDoc.ID, inViewDoc);
						}
						if(!_allDocuments.ContainsKey(inViewDoc.ID)) {
							_allDocuments.Add(inViewDoc.ID, inViewDoc);
						}
					} catch(Exception doce) {
						Log.WriteLine(LogLevel.Medium, typeof(LotusNotesExporter), "Failed to get folder Document {3} by view {0} form name {1} Note id {2}  ", inViewDoc.ViewUniversalID, inViewDoc.Form, inViewDoc.NoteId, inViewDoc.Title);
						ReportError(LogLevel.Low, ExecutionReportEntryType.Warning,
							doce, "Failed extracting item '{0}' Note ID: '{1}'", inViewDoc.Title, inViewDoc.ID);
					} finally {
						// Runs whether the document succeeded, failed or was skipped with
						// continue.
						if(docHandle != IntPtr.Zero) {
							inViewDoc.CloseNote();
						}

						inViewDoc.ClearCache();
					}
				}//end foreach item

				if(_postPorocessingCount > 0) {
					ReportError(LogLevel.Low, ExecutionReportEntryType.Information, null, "{0} items added for postprocessing.", _postPorocessingCount);
				}
				Report("Finished processing items in folder.");
			} finally {
				// The database is closed before postprocessing, even when processing throws.
				if(hDB != IntPtr.Zero) {
					_notesDatabase.CloseNotesDb();
				}
			}

			// Responses are updated with their main form IDs only after every document has been
			// processed.
			if(_postPorocessingCount > 0) {
				ReportError(LogLevel.Low, ExecutionReportEntryType.Information, null, "Started postprocessing of {0} items", _postPorocessingCount);
				foreach(var kvp in _oidToFormId) {
					UpdateMainFormIdOfResponses(kvp.Key, kvp.Value);
				}

				ReportError(LogLevel.Low, ExecutionReportEntryType.Information, null, "Finished postprocessing of items");
			}

			//clean up to be free for the next call
			_oidToResponseItems.Clear();
			return result.ToArray();
		}

		private int GetMaxDocumentVersion(List<NotesDocument> notesDocuments) {
			int maxVersions = 0;
			if(_customOptions.SupportVersioning) {
				// Version state is rebuilt for each list, so version groups never span calls.
				_unidToDocuments.Clear();
				_viewsWithoutOriginalVersion.Clear();
				_unidToFileName.Clear();
				_currentDocumentIsBeingProcessedForVersion = null;
				foreach(var doc in notesDocuments) {
					ManageDocumentVersion(doc, notesDocuments);
				}
				IComparer<NotesDocument> comparer = new VersionComparer(true);
				foreach(KeyValuePair<string, IList<NotesDocument>> kvp in _unidToDocuments) {
					((List<NotesDocument>)kvp.Value).Sort(comparer);
					// maxVersions is parsed only inside this loop. With no version groups, or a
					// value that does not parse, 0 is returned and no version limit applies.
					int.TryParse(_customOptions.MaxVersions, out maxVersions);
				}
			}
			return maxVersions;
		}

		private void ManageDocumentVersion(NotesDocument document, ICollection<NotesDocument> allDocuments) {
			// The callback sets this flag only when it meets a CDDOCUMENT record, so it is cleared
			// first to keep the previous document's value from carrying over.
			_currentDocumentIsResponse = false;	// resetting for backward compatibility
			IntPtr hNote = IntPtr.Zero;
			IntPtr hDB = IntPtr.Zero;
			UInt16 err;
			try {
				hDB = _notesDatabase.OpenNotesDb();
				// Calculate the note ID of the design.
				NOTEID designNoteId;
				// The form name is tried as given first, and again after conversion to LMBCS if no
				// design note is found.
				err = NotesApi.NIFFindDesignNoteExt(hDB, document.Form, (byte)NOTE_CLASS.FORM, DESIGN_FLAG.DFLAGPAT_NOHIDDENNOTES, out designNoteId);
				if(err != 0) {
					var docFormInAscii = NotesUtils.ConvertToLMBCS(document.Form);
					err = NotesApi.NIFFindDesignNoteExt(hDB, docFormInAscii, (byte)NOTE_CLASS.FORM, DESIGN_FLAG.DFLAGPAT_NOHIDDENNOTES, out designNoteId);
				}

				// A form without a design note is remembered as not supporting versioning, and
				// this document joins no version group.
				if(err != 0) {
					if(!_formsNotSupportVersioning.Contains(document.Form))
						_formsNotSupportVersioning.Add(document.Form);
					return;
				}

				err = NotesApi.NSFNoteOpen(hDB, designNoteId, 0, out hNote);
				if(err != 0)
					throw new NotesException(NotesUtils.GetAPIError(err));

				BLOCKID valueItemBlockID;
				UInt16 valueLength;
				BLOCKID valueBlockID;
				UInt32 valueBlockSize;


				//Reads $INFO from the design item to check if the document is a response
				err = NotesApi.NSFItemInfo(hNote, "$INFO", (UInt16)"$INFO".Length, out valueItemBlockID, out valueLength, out valueBlockID, out valueBlockSize);
				// A form without $INFO returns here after the finally block. The $Ref/$VerRef
				// handling below is then skipped, so the document joins no version group.
				if(err != 0)
					return;

				// Each $INFO item is passed to ExtractFormDocumentInfo. The loop ends on the first
				// non-zero result from NSFItemInfoNext.
				do {
					//stop if stop was signaled
					if(_psi.StopSignaled)
						break;
					//pause if need to pause
					if(_psi.PausedSignaled)
						WaitOne();
					// Extract the values of the field (usually just 1), using your callback
					NotesApi.EnumCompositeBuffer(valueBlockID, valueBlockSize, ExtractFormDocumentInfo, IntPtr.Zero);
					err = NotesApi.NSFItemInfoNext(hNote, valueItemBlockID, "$INFO", (UInt16)"$INFO".Length, out valueItemBlockID, out valueLength, out valueBlockID, out valueBlockSize);
				} while(err == 0);
			} catch(Exception ex) {
				Log.WriteLine(LogLevel.Low, LogName, "ManageDocumentVersion() Failed to process document version. Note Id : '{0}' ", document.NoteId, ex);
			} finally {
				if(hNote != IntPtr.Zero) {
					NotesApi.NSFNoteClose(hNote);
				}
				if(hDB != IntPtr.Zero) {
					_notesDatabase.CloseNotesDb();
				}
			}
			// because of late update of VerRef, a document could be added twice to the collection
			if(document.LabelsToData.ContainsKey("$Ref") && !document.LabelsToData.ContainsKey("$VerRef")) {
				if(!_currentDocumentIsResponse) {
					// And process it again with the proper item name ($VerRef)
					_currentDocumentIsBeingProcessedForVersion = document;
					ManageDocumentVersionRef(document, allDocuments);
				}
				return;
			}

			if(!document.LabelsToData.ContainsKey("$Ref") && !document.LabelsToData.ContainsKey("$VerRef")) {
				_currentDocumentIsBeingProcessedForVersion = document;
				ManageDocumentVersionRef(document, allDocuments);
				return;
			}

			if(document.LabelsToData.ContainsKey("$VerRef")) {
				UNID unid = new UNID();
				if(document.LabelsToData.ContainsKey("$VerRef")) {
					unid = (UNID)document.LabelsToData["$VerRef"];
				}
				// A $VerRef with every part zero names no parent and is ignored.
				if((unid.File.Innards0 == 0 && unid.File.Innards1 == 0 && unid.Note.Innards0 == 0 && unid.Note.Innards1 == 0))
					return;
				// The parent key is the decimal text of File.Innards1, File.Innards0,
				// Note.Innards1 and Note.Innards0, joined in that order. It keys _unidToDocuments
				// and is stored as ParentVersionUNID.
				string parentId = unid.File.Innards1.ToString() + unid.File.Innards0.ToString() + unid.Note.Innards1.ToString() + unid.Note.Innards0.ToString();
				// Once a parent is known to be missing from this list, all its versions stay out
				// of grouping.
				if(_viewsWithoutOriginalVersion.Contains(parentId)) {
					return;
				}

				if(_unidToDocuments.ContainsKey(parentId)) {
					document.ParentVersionUNID = parentId;
					_unidToDocuments[parentId].Add(document);
					return;
				}

				//  Note that View IDs are maintained separately in each database and will point to different views.
				IntPtr buffer = IntPtr.Zero;
				try {
					NOTEID noteId;
					buffer = _notesDatabase.OpenNotesDb();
					ORIGINATORID oid = new ORIGINATORID();
					TIMEDATE now = new TIMEDATE();
					UInt16 seq = 0;
					// Resolves the parent UNID to a note ID in this database. A failure is thrown,
					// logged below, and leaves the document ungrouped.
					err = NotesApi.NSFDbGetNoteInfoByUNID(buffer, ref unid, out noteId, ref oid, ref now, ref seq);
					if(err != 0)
						throw new NotesException(NotesUtils.GetAPIError(err));

					// Find the document by primary key
					var docsByUnid = ((List<NotesDocument>)allDocuments).Find(noteDoc => noteDoc.NoteId.NoteID == noteId.NoteID);


					// A new group starts with the parent first and this document after it. A
					// parent that is in the list but uses another form gets nothing recorded.
					if((docsByUnid != null) && (string.Compare(docsByUnid.Form, document.Form) == 0)) {
						if(!_unidToDocuments.ContainsKey(docsByUnid.ID)) {
							_unidToDocuments[parentId] = new List<NotesDocument>(0);
							docsByUnid.ParentVersionUNID = parentId;
							_unidToDocuments[parentId].Add(docsByUnid);

							if(!_unidToDocuments[parentId].Contains(document))
								_unidToDocuments[parentId].Add(document);
						} else {
							_unidToDocuments[parentId].Add(document);
						}
						document.ParentVersionUNID = parentId;
					} else if(docsByUnid == null) {
						// if a parent is not there in the view being exported, then we ignore its versions
						if(!_viewsWithoutOriginalVersion.Contains(parentId)) {
							_viewsWithoutOriginalVersion.Add(parentId);
						}
					}
					return;
				} catch(Exception ex) {
					Log.WriteLine(LogLevel.High, this, ex.Message);
					return;
				} finally {
					if(buffer != IntPtr.Zero)
						_notesDatabase.CloseNotesDb();
				}
			}
		}

		/// <summary>
		/// Reads the form's CDDOCUMENT record from $INFO: a response or response-to-response form marks
		/// the current document as a response.
		/// </summary>
		private unsafe ushort ExtractFormDocumentInfo(IntPtr recordPtr, ushort recordType, uint recordLength, IntPtr vContext) {
			if(recordType == (ushort)SIG_CD.SIG_CD_DOCUMENT) {
				CDDOCUMENT cdDocument = *(CDDOCUMENT*)recordPtr.ToPointer();
				_currentDocumentIsResponse = (cdDocument.FormFlags & (ushort)(TPL_FLAGS.TPL_FLAG_NOTEREF | TPL_FLAGS.TPL_FLAG_NOTEREF_MAIN)) != 0;
			}
			return 0;
		}

		#endregion
	}
}
