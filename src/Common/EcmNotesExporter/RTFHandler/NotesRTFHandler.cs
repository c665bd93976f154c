/*
 * Converts Notes rich-text records into the document model held in _doc, as one part of a handler
 * class. HandleText decodes a text record and builds one Font from its font ID. It splits the text
 * on NUL characters and appends each piece to the current paragraph, either inside a Link or as
 * plain text with a line-feed run between pieces. Link state such as _url, _hotSpotBegin,
 * _link2Fetched and _receivedNotesLinkAsText carries over from one call to the next. The paragraph
 * handlers turn definition records into ParagraphDefinition objects with margins in twips; later
 * reference, hide-when and formula-reference records then activate or hide those definitions by
 * PABID, so the definition record must be handled before the records that refer to it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM;
using Talnelio.Common.EcmNotesExporter.RTFHandler.WordML;
using NotesUtils = Talnelio.Common.EcmNotesExporter.CApiWrapper.NotesUtils;
using Talnelio.Common.ExecutionReport;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    public partial class NotesRTFHandler
    {
        #region Link Handler



        private unsafe void HandleText(IntPtr recordPtr)
        {
            // The record starts with a fixed CDTEXT structure, and the text bytes follow it, so
            // the text length is the record's header length minus the fixed ODS length. For
            // example, a record of 30 bytes with a 10-byte fixed part yields 20 bytes of text to
            // translate.
            var ptr = (CDTEXT*)recordPtr.ToPointer();
            var cdTexrRef = (CDTEXT)(*ptr);
            var txt = NotesUtils.OSTranslate((byte*)ptr + NotesApi.ODSLength(SIG_TYPE._CDTEXT), (ushort)(cdTexrRef.Header.Length - NotesApi.ODSLength(SIG_TYPE._CDTEXT)));
            var fs = (FONT_STYLE)cdTexrRef.FontID.Attrib;
            // Each NUL in the translated text acts as a line break. "ab\0cd" splits into "ab" and
            // "cd", while "\0ab" splits into an empty first piece and "ab", with
            // textStartedWithNulls set.
            var separator = new[] { '\0' };
            var substrings = txt.Split(separator);
            var textStartedWithNulls = txt.StartsWith("\0", StringComparison.Ordinal);


            // One Font is built per record and passed to every Run created from it. Each style bit
            // is tested on its own, so any combination of bold, italic, underline and the rest can
            // be set together.
            var font = new Font(_doc.GetFontFace(cdTexrRef.FontID.Face),
                                   cdTexrRef.FontID.PointSize,
                                   (fs & FONT_STYLE.ISBOLD) != 0 ? true : false,
                                   (fs & FONT_STYLE.ISITALIC) != 0 ? true : false,
                                   (fs & FONT_STYLE.ISUNDERLINE) != 0 ? true : false,
                                   (fs & FONT_STYLE.ISSTRIKEOUT) != 0 ? true : false,
                                   (fs & FONT_STYLE.ISSUPER) != 0 ? true : false,
                                   (fs & FONT_STYLE.ISSUB) != 0 ? true : false,
                                   (fs & FONT_STYLE.ISEFFECT) != 0 ? true : false,
                                   (fs & FONT_STYLE.ISEMBOSS) != 0 ? true : false,
                                   (fs & FONT_STYLE.ISEXTRUDE) != 0 ? true : false,
                                   Helper.GetColor(cdTexrRef.FontID.Color));

            // If a stop is signalled mid-record, the loop breaks and any runs already appended
            // stay in the paragraph.
            for (var i = 0; i < substrings.Length; i++)
            {
                //To stop the background processing , once user click on cancel button. 
                if (_psi.StopSignaled) break;
                var str = substrings[i];
                var run = new Run(font, str);
                CreateRequiredItems();
                // This indexes the last element, so it relies on the current paragraph already
                // holding at least one element. URL detection is skipped when that last element is
                // a Link, so text that continues a link is not detected again.
                if (!(_doc.CurrentParagraph.Elements[_doc.CurrentParagraph.Elements.Count - 1] is Link))
                {
                    // IsMatch is unanchored, so a scheme-and-colon pattern anywhere in the piece
                    // counts, but the whole piece becomes the link target. When neither the
                    // replica-ID check nor the URL check passes, nothing is added and _url keeps
                    // its earlier value.
                    if (Regex.IsMatch(str, @"(http(s)?|gopher|mailto|file|ftp|nntp|news):(//+)?([\w-]+)+[\w-]+(/[\w- ./?%&=]*)?"))
                    {
                        if (IsDominoLinkWithReplicaID(str))
                        {
                            // The Link gets the reformatted replica-ID target, while _url keeps
                            // the raw text. Because the last element is now a Link, the third
                            // branch below puts this piece's run inside it.
                            var linkFormattedFromDocLink = FormatDominoLinkWithRepID(str);
                            _doc.CurrentParagraph.AddElement(new Link(linkFormattedFromDocLink));
                            _url = str;
                        }
                        else if (NetworkValidation.IsValidUrl(str))
                        {
                            _doc.CurrentParagraph.AddElement(new Link(str));
                            _url = str;
                        }
                    }
                    else if (str.StartsWith("mailto:") && Regex.IsMatch(str, @"(mailto):(//+)?\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*"))
                    {
                        _doc.CurrentParagraph.AddElement(new Link(str));
                        _url = str;
                    }
                    else
                        if (IsNotesIntraDocLink(str))
                        {
                            _doc.CurrentParagraph.AddElement(new Link(str));
                            _url = FormatNotesIntraDocLinkToHttpLink(str);
                            _receivedNotesLinkAsText = true;
                        }
                        else if (IsDominoLinkWithReplicaID(str))
                        {
                            _doc.CurrentParagraph.AddElement(new Link(str));
                            _url = FormatDominoLinkWithRepID(str);
                            _receivedNotesLinkAsText = true;
                        }
                }

                // While a hotspot has begun and its target has been fetched, every piece is
                // wrapped in its own Link to _url. _url is not cleared here, so each later piece
                // also becomes a link until that state changes elsewhere.
                if (!string.IsNullOrEmpty(_url) && _hotSpotBegin && _link2Fetched)
                {
                    var link = new Link(_url);
                    link.AddElement(run);
                    _doc.CurrentParagraph.AddElement(link);
                }
                else if (!string.IsNullOrEmpty(_url) && _receivedNotesLinkAsText)
                {
                    var link = new Link(_url);
                    link.AddElement(run);
                    _doc.CurrentParagraph.AddElement(link);
                    //To identify the element following the link element
                    _receivedNotesLinkAsText = false;
                }
                else if (!string.IsNullOrEmpty(_url) && _doc.CurrentParagraph.Elements[_doc.CurrentParagraph.Elements.Count - 1] is Link)
                {
                    // An empty text splits into a single empty piece, so this return only skips
                    // that piece.
                    if (string.IsNullOrEmpty(txt)) return;
                    ((Link)_doc.CurrentParagraph.Elements[_doc.CurrentParagraph.Elements.Count - 1]).AddElement(run);
                    run.Font.IsLink = true;
                    _url = string.Empty;
                }
                else
                {
                    if (_doc.CurrentParagraph == null) HandleParagraph();
                    // A line-feed run goes before every piece after the first, and also before the
                    // first when the text began with NUL. "a\0b" gives "a", a line feed, then "b".
                    // "\0a" gives a line feed, an empty run, another line feed, then "a".
                    if (i > 0 || (textStartedWithNulls && i == 0))
                    {
                        var extraRun = new Run(font, " ");
                        extraRun.HasLineFeed = true;
                        _doc.CurrentParagraph.AddElement(extraRun);
                    }
                    _doc.CurrentParagraph.AddElement(run);
                    // The color-fetched flags are cleared only on this plain-text path, not when a
                    // piece goes into a link.
                    _isForegroundColorFetched = false;
                    _isBackgroundColorFetched = false;
                }
            }
        }

        #endregion

        #region Paragraph Definition

        private unsafe void HandleParagraphDefinitionReference(IntPtr recordPtr)
        {
            var ptr = (CDPABREFERENCE*)recordPtr.ToPointer();
            var parDefRef = (CDPABREFERENCE)(*ptr);

            #region HideWhenFormulae PaddingProblem
            //Added for - Maintain original Look and Feel for forms
            var parStyle = _doc.GetParagraphDefinition(parDefRef.PABID) ?? ParagraphDefinition.Default;

            // A definition first seen outside any table cell was stored with its raw record and
            // margins. If it is now referenced inside a cell, it is processed again so its margins
            // are computed relative to that cell. The entry is removed afterwards, so reprocessing
            // happens at most once per PABID. Outside a cell, the entry is simply discarded.
            if (!parStyle.IsPadDefInsideTableCell)
            {
                if (_doc.CurrentTable != null && _doc.CurrentTable.CurrentCell != null && _padDefOutsideOfTableCell.ContainsKey(parDefRef.PABID))
                {
                    ProcessParagraphDefinition(_padDefOutsideOfTableCell[parDefRef.PABID].parDef, _padDefOutsideOfTableCell[parDefRef.PABID].margins);
                    _padDefOutsideOfTableCell.Remove(parDefRef.PABID);
                }
                else if (_padDefOutsideOfTableCell.ContainsKey(parDefRef.PABID))
                {
                    _padDefOutsideOfTableCell.Remove(parDefRef.PABID);
                }
            }

            // The cell is flagged as having visible content only when the definition is neither
            // hidden outright nor hide-if flagged.
            if (!parStyle.Hidden && !parStyle.HideIfFlag && _doc.CurrentTable != null && _doc.CurrentTable.CurrentCell != null)
            {
                _doc.CurrentTable.CurrentCell.DetectedUnhiddenPar = true;
            }

            #endregion

            // When the definition just processed was right-to-left, ProcessParagraphDefinition has
            // already made it current, so the reference does not replace it. The flag is always
            // reset so that it affects only this one reference.
            if (!_bidiRtlReading)
            {
                _doc.SetParagraphDefinition(parStyle);
            }
            _bidiRtlReading = false;
        }

        private unsafe void HandlePabHide(IntPtr recordPtr)
        {
            var pabHide = new CDPABHIDE();
            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDPABHIDE, (byte*)&pabHide, 1);

            ushort itemId;
            var herefor = NotesUtils.DecompileFormula(recordPtr, out itemId);
            // When no formula text comes back, the record is ignored. If itemId is 1315, the PABID
            // is also recorded and a warning is logged, but only once per handler, because
            // _hiddenFormulaDetected guards it; the note ID appears in the warning as eight hex
            // digits.
            if (string.IsNullOrEmpty(herefor))
            {
                if (itemId == 1315)
                {
                    _hiddenFormulaPabHide.Add(pabHide.PABID);
                    if (!_hiddenFormulaDetected)
                    {
                        WriteLog(LogLevel.Debug, ExecutionReportEntryType.Warning, DisplayType.LogAndDisplay, null, "One or more hidden formula(e) detected in PabHide record(s) in Notes document Id: '" + Convert.ToUInt32(_noteId).ToString("X8") + "'. These formula(e) cannot be evaluated. The corrosponding record(s) will be visible in the extracted document. Please unhide the formula(e) for better results.");
                        _hiddenFormulaDetected = true;
                    }
                }
                return;
            }

            // Two function names are rewritten before evaluation. The rewritten text is stored by
            // PABID so that HandlePabFormRef can run it again for other definitions.
            herefor = herefor.Replace("@V4UserAccess", "@UserAccess");
            herefor = herefor.Replace("@V3UserName", "@UserName");
            _pabHideFormulae[pabHide.PABID] = herefor;
            var runFormulaResult = NotesUtils.RunFormula(herefor, _dbHandle, _hNote);
            var hide = GetHideFlag(runFormulaResult);
            var pd = _doc.GetParagraphDefinition(pabHide.PABID);
            // With no matching definition, the formula stays stored but nothing is hidden.
            if (pd == null) return;
            // A paragraph is hidden only when the formula yields "1" and the definition carries
            // HideIfFlag. That flag is forced off when ExtractFieldHiddenByFormula is set, so that
            // option keeps such paragraphs visible.
            if (hide == "1" && pd.HideIfFlag)
            {
                // For InfoPath templates that export hide-when logic as a screen tip or as hidden
                // content, the definition is re-added without setting Hidden, and the cell still
                // counts as visible.
                if (_isInfoPathFormTemplate && (_customOptions.HideIfFieldExportType == FieldExportType.ExportFormulaInScreenTip || _customOptions.HideIfFieldExportType == FieldExportType.ExportAsHidden))
                {
                    _doc.AddParagraphDefinition(pd);
                    if (_doc.CurrentTable != null && _doc.CurrentTable.CurrentCell != null) _doc.CurrentTable.CurrentCell.DetectedUnhiddenPar = true;
                }
                else
                {
                    // The stored definition object is changed in place and then added again.
                    pd.Hidden = true;
                    _doc.AddParagraphDefinition(pd);
                }
            }
            else if (!pd.Hidden && _doc.CurrentTable != null && _doc.CurrentTable.CurrentCell != null)
            {
                //If No hide-when formulas, continue as usual 
                //If hide-when formula evaluates to FALSE, continue as usual 
                //If parent paragraph of hide-when paragraph is hidden for other reasons, continue as usual 
                _doc.CurrentTable.CurrentCell.DetectedUnhiddenPar = true;
            }
        }

        private unsafe void HandlePabFormRef(IntPtr recordPtr)
        {
            var pabFormRef = new CDPABFORMULAREF();
            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDPABFORMULAREF, (byte*)&pabFormRef, 1);

            // Only the first source recorded for a destination PABID is kept; later formula
            // references to the same destination do not change it.
            if (!_pardefToParRef.ContainsKey(pabFormRef.DestPABID))
            {
                _pardefToParRef[pabFormRef.DestPABID] = pabFormRef.SourcePABID;
            }

            // The source's hide-when record must already have been handled; otherwise only the
            // mapping above is recorded.
            if (!_pabHideFormulae.ContainsKey(pabFormRef.SourcePABID)) return;

            // The source formula is evaluated again for each reference rather than reusing the
            // earlier result, and the outcome is applied to the destination definition by the same
            // rules HandlePabHide uses.
            var runFormulaResult = NotesUtils.RunFormula(_pabHideFormulae[pabFormRef.SourcePABID], _dbHandle, _hNote);
            var hide = GetHideFlag(runFormulaResult);
            var pd = _doc.GetParagraphDefinition(pabFormRef.DestPABID);
            if (pd == null) return;
            if (hide == "1" && pd.HideIfFlag)
            {
                if (_isInfoPathFormTemplate && (_customOptions.HideIfFieldExportType == FieldExportType.ExportFormulaInScreenTip || _customOptions.HideIfFieldExportType == FieldExportType.ExportAsHidden))
                {
                    _doc.AddParagraphDefinition(pd);
                    if (_doc.CurrentTable != null && _doc.CurrentTable.CurrentCell != null) _doc.CurrentTable.CurrentCell.DetectedUnhiddenPar = true;
                }
                else
                {
                    pd.Hidden = true;
                    _doc.AddParagraphDefinition(pd);
                }
            }
            else if (!pd.Hidden && _doc.CurrentTable != null && _doc.CurrentTable.CurrentCell != null)
            {
                //If No hide-when formulas, continue as usual 
                //If hide-when formula evaluates to FALSE, continue as usual 
                //If parent paragraph of hide-when paragraph is hidden for other reasons, continue as usual 
                _doc.CurrentTable.CurrentCell.DetectedUnhiddenPar = true;
            }
        }

        private unsafe void HandleParagraphDefinition(IntPtr recordPtr)
        {
            var pabDefinition = new CDPABDEFINITION();
            // recordPtr is advanced past the fixed structure, and the six ushort values that
            // follow it are copied. Pairs 0/1, 2/3 and 4/5 hold the offset and percent inputs for
            // the left, first-line-left and right margins.
            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDPABDEFINITION, (byte*)&pabDefinition, 1);
            var ptr = (ushort*)recordPtr.ToPointer();
            var marginArray = new ushort[6];
            for (var i = 0; i < 6; i++)
            {
                marginArray[i] = ptr[i];
            }

            ProcessParagraphDefinition(pabDefinition,marginArray);
        }

        /// <summary>
        /// Each of the three margins stays zero when its default flag is set. Otherwise the
        /// branches are tried in this order: offset inside a cell, offset alone, percent or
        /// right-to-left, a flag word that is zero or only HIDE_WEB, and finally a percent of
        /// MAXRTMARGIN. The finished definition is registered with _doc, and definitions outside a
        /// cell are also kept for later reprocessing.
        /// </summary>
        private void ProcessParagraphDefinition(CDPABDEFINITION parDef, ushort[] margins)
        {
            var flags = (ParagraphFlags)parDef.Flags;
            var flags2 = (ParagraphFlags2)parDef.Flags2;
            var leftMargin = ParagraphDefinition.Margin.Zero;
            var rightMargin = ParagraphDefinition.Margin.Zero;
            var firstLeftMargin = ParagraphDefinition.Margin.Zero;

            // This flag sends any margin without its offset bit into the percent branch, and it is
            // read by the next reference record.
            _bidiRtlReading = ((flags2 & ParagraphFlags2.PABFLAG2_BIDI_RTLREADING) == ParagraphFlags2.PABFLAG2_BIDI_RTLREADING);

            if ((flags2 & ParagraphFlags2.PABFLAG2_LM_DEFAULT) != ParagraphFlags2.PABFLAG2_LM_DEFAULT)
            {
                if (_doc.CurrentTable != null && _doc.CurrentTable.CurrentCell != null && ((flags2 & ParagraphFlags2.PABFLAG2_LM_OFFSET) == ParagraphFlags2.PABFLAG2_LM_OFFSET))
                {
                    var mLeft = margins[0] > MAXRTMARGIN
                                      ? 0
                                      : margins[0];
                    leftMargin = new ParagraphDefinition.Margin(mLeft, 0);
                }
                else if ((flags2 & ParagraphFlags2.PABFLAG2_LM_OFFSET) == ParagraphFlags2.PABFLAG2_LM_OFFSET)
                {
                    //(1440 twips = 1 inch) startIndent = 1440 twips
                    leftMargin = margins[0] < MAXRTMARGIN ? new ParagraphDefinition.Margin((int)(margins[0] >= 1440 ? (margins[0] - 1440) : margins[0]), 0) : new ParagraphDefinition.Margin(7200, 0);
                }
                else if ((((flags2 & ParagraphFlags2.PABFLAG2_LM_PERCENT) == ParagraphFlags2.PABFLAG2_LM_PERCENT)) || _bidiRtlReading)
                {
                    if (_doc.CurrentTable != null && _doc.CurrentTable.CurrentCell != null)
                    {
                        // Inside a cell, the margin is measured from the cell's left margin and
                        // floored at zero.
                        leftMargin = new ParagraphDefinition.Margin(parDef.LeftMargin > _doc.CurrentTable.CurrentCell.LeftMargin
                                            ? parDef.LeftMargin - _doc.CurrentTable.CurrentCell.LeftMargin
                                            : 0, 0);
                    }
                    else leftMargin = parDef.LeftMargin < MAXRTMARGIN ? new ParagraphDefinition.Margin(parDef.LeftMargin - 1440, 0) : new ParagraphDefinition.Margin(7200, 0);
                }
                else if ((int)flags2 == 0 || flags2 == ParagraphFlags2.PABFLAG2_HIDE_WEB)
                {
                    if (_doc.CurrentTable != null && _doc.CurrentTable.CurrentCell != null)
                    {
                        // Math.Abs makes a definition lying left of the cell edge still give a
                        // positive indent.
                        leftMargin = new ParagraphDefinition.Margin(Math.Abs(parDef.LeftMargin - _doc.CurrentTable.CurrentCell.LeftMargin), 0);
                    }
                    else leftMargin = parDef.LeftMargin >= 1440 ? new ParagraphDefinition.Margin(parDef.LeftMargin - 1440, 0) : new ParagraphDefinition.Margin(0, 0);
                }
                else
                {
                    // The percent here counts from the far side. With margins[1] = 25, the offset
                    // is three quarters of MAXRTMARGIN.
                    leftMargin = new ParagraphDefinition.Margin((int)(MAXRTMARGIN * ((100 - (double)margins[1]) / 100)), 0);
                }
            }
            // Any left offset outside zero to MAXRTMARGIN falls back to no indent.
            if ((leftMargin.OffsetTwips < 0) || (leftMargin.OffsetTwips > MAXRTMARGIN)) leftMargin.OffsetTwips = 0;

            // The first-line margin follows the same branch order as the left margin, using
            // margins[2] as the offset and margins[3] as the percent.
            if ((flags2 & ParagraphFlags2.PABFLAG2_FLLM_DEFAULT) != ParagraphFlags2.PABFLAG2_FLLM_DEFAULT)
            {
                if (_doc.CurrentTable != null && _doc.CurrentTable.CurrentCell != null && ((flags2 & ParagraphFlags2.PABFLAG2_FLLM_OFFSET) == ParagraphFlags2.PABFLAG2_FLLM_OFFSET))
                {
                    var mLeft = margins[2] > MAXRTMARGIN
                                      ? 0
                                      : margins[2];
                    firstLeftMargin = new ParagraphDefinition.Margin(mLeft, 0);
                }
                else if ((flags2 & ParagraphFlags2.PABFLAG2_FLLM_OFFSET) == ParagraphFlags2.PABFLAG2_FLLM_OFFSET)
                {
                    //(1440 twips = 1 inch) startIndent = 1440 twips
                    firstLeftMargin = margins[2] < MAXRTMARGIN ? new ParagraphDefinition.Margin((int)(margins[2] >= 1440 ? (margins[2] - 1440) : margins[2]), 0) : new ParagraphDefinition.Margin(7200, 0);
                }
                else if ((((flags2 & ParagraphFlags2.PABFLAG2_FLLM_PERCENT) == ParagraphFlags2.PABFLAG2_FLLM_PERCENT)) || _bidiRtlReading)
                {
                    if (_doc.CurrentTable != null && _doc.CurrentTable.CurrentCell != null)
                    {
                        firstLeftMargin = new ParagraphDefinition.Margin(parDef.FirstLineLeftMargin > _doc.CurrentTable.CurrentCell.LeftMargin
                                            ? parDef.FirstLineLeftMargin - _doc.CurrentTable.CurrentCell.LeftMargin
                                            : 0, 0);
                    }
                    else firstLeftMargin = parDef.FirstLineLeftMargin < MAXRTMARGIN ? new ParagraphDefinition.Margin(parDef.FirstLineLeftMargin - 1440, 0) : new ParagraphDefinition.Margin(7200, 0);
                }
                else if ((int)flags2 == 0 || flags2 == ParagraphFlags2.PABFLAG2_HIDE_WEB)
                {
                    if (_doc.CurrentTable != null && _doc.CurrentTable.CurrentCell != null)
                    {
                        firstLeftMargin = new ParagraphDefinition.Margin(Math.Abs(parDef.FirstLineLeftMargin - _doc.CurrentTable.CurrentCell.LeftMargin), 0);
                    }
                    else firstLeftMargin = parDef.FirstLineLeftMargin >= 1440 ? new ParagraphDefinition.Margin(parDef.FirstLineLeftMargin - 1440, 0) : new ParagraphDefinition.Margin(0, 0);
                }
                else
                {
                    firstLeftMargin = new ParagraphDefinition.Margin((int)(MAXRTMARGIN * ((100 - (double)margins[3]) / 100)), 0);
                }
            }

            if ((firstLeftMargin.OffsetTwips < 0) || (firstLeftMargin.OffsetTwips > MAXRTMARGIN)) firstLeftMargin.OffsetTwips = 0;

            // The list mode is derived from both flag words.
            var listMode = Helper.GetListMode(flags, flags2);

            if ((flags2 & ParagraphFlags2.PABFLAG2_RM_DEFAULT) != ParagraphFlags2.PABFLAG2_RM_DEFAULT)
            {
                if (_doc.CurrentTable != null && _doc.CurrentTable.CurrentCell != null && ((flags2 & ParagraphFlags2.PABFLAG2_RM_OFFSET) == ParagraphFlags2.PABFLAG2_RM_OFFSET))
                {
                    // Inside a cell with an offset, the value is MAXRTMARGIN minus the
                    // definition's right edge plus the cell's right edge. It is kept only within
                    // MINRTMARGIN to MAXRTMARGIN.
                    var w = MAXRTMARGIN - parDef.RightMargin + _doc.CurrentTable.CurrentCell.RightMargin;
                    rightMargin = new ParagraphDefinition.Margin((w >= MINRTMARGIN && w <= MAXRTMARGIN) ? w : 0, 0);
                }
                else if ((flags2 & ParagraphFlags2.PABFLAG2_RM_OFFSET) == ParagraphFlags2.PABFLAG2_RM_OFFSET)
                {
                    // The raw offset gets one inch added, so 3000 becomes 4440. Values of 8640 or
                    // more become MAXRTMARGIN, which then fails the "< MAXRTMARGIN" test and ends
                    // as zero. The result must also lie at least MINRTMARGIN beyond the left
                    // offset.
                    var rm = margins[4] >= 8640 ? MAXRTMARGIN : margins[4] + 1440;
                    rightMargin = new ParagraphDefinition.Margin((rm >= (leftMargin.OffsetTwips + MINRTMARGIN) && rm < MAXRTMARGIN) ? rm : 0, 0);
                }
                else if ((((flags2 & ParagraphFlags2.PABFLAG2_RM_PERCENT) == ParagraphFlags2.PABFLAG2_RM_PERCENT)) || _bidiRtlReading)
                {
                    if (_doc.CurrentTable != null && _doc.CurrentTable.CurrentCell != null)
                    {
                        var tableInnerMargin = _doc.CurrentTable.CurrentCell.RightMargin - _doc.CurrentTable.CurrentCell.LeftMargin;
                        var parInnerMargin = parDef.RightMargin - parDef.LeftMargin;

                        // When the cell is narrower than the paragraph's own span, the margin is
                        // scaled from the cell width by the percent. Otherwise it is the distance
                        // between the paragraph's right edge and the cell's right edge.
                        if (tableInnerMargin < parInnerMargin)
                        {
                            var tm = MAXRTMARGIN - tableInnerMargin * (100 - margins[5]) / 100;
                            rightMargin = new ParagraphDefinition.Margin((tm >= MINRTMARGIN && tm < MAXRTMARGIN) ? tm : 0, 0);
                        }
                        else
                        {
                            var margin = parDef.RightMargin - _doc.CurrentTable.CurrentCell.RightMargin;
                            rightMargin = new ParagraphDefinition.Margin((margin >= MINRTMARGIN && margin <= MAXRTMARGIN) ? margin : 0, 0);
                        }
                    }
                    else
                    {
                        // With margins[5] = 80, this gives MAXRTMARGIN minus a fifth of it, that
                        // is four fifths of MAXRTMARGIN, kept only if it clears the left offset by
                        // MINRTMARGIN.
                        var tm = MAXRTMARGIN - MAXRTMARGIN * (100 - margins[5]) / 100;
                        rightMargin = new ParagraphDefinition.Margin((tm >= (leftMargin.OffsetTwips + MINRTMARGIN) && tm < MAXRTMARGIN) ? tm : 0, 0);
                    }
                }
                else if ((int)flags2 == 0 || flags2 == ParagraphFlags2.PABFLAG2_HIDE_WEB)
                {
                    if (_doc.CurrentTable != null && _doc.CurrentTable.CurrentCell != null)
                    {
                        var m = MAXRTMARGIN - parDef.RightMargin + _doc.CurrentTable.CurrentCell.RightMargin;
                        rightMargin = new ParagraphDefinition.Margin((m >= MINRTMARGIN && m <= MAXRTMARGIN) ? m : 0, 0);
                    }
                    else
                    {
                        var m = parDef.RightMargin - 1440;
                        rightMargin = new ParagraphDefinition.Margin((m >= (leftMargin.OffsetTwips + MINRTMARGIN) && m <= MAXRTMARGIN) ? m : 0, 0);
                    }

                }
                else
                {
                    // This fallback takes (100 - percent) of MAXRTMARGIN with no range check; the
                    // check below resets out-of-range values to zero.
                    var margin = (int)(MAXRTMARGIN * ((100 - (double)margins[5]) / 100));
                    rightMargin = new ParagraphDefinition.Margin(margin, 0);
                }
            }

            if ((rightMargin.OffsetTwips < MINRTMARGIN) || (rightMargin.OffsetTwips > MAXRTMARGIN))
            {
                if (rightMargin.OffsetTwips != 0) rightMargin.OffsetTwips = 0;
            }

            // The line spacing factor is LineSpacing / 2 + 1, so raw values 0, 1 and 2 give 1.0,
            // 1.5 and 2.0. Spacing before and after uses the same formula times that factor, for
            // example before = 2 with line = 1 gives 2.0 × 1.5 = 3.0. A raw value of zero means no
            // spacing.
            var pd = new ParagraphDefinition(parDef.PABID, Helper.GetJustification(parDef.JustifyMode),
                ((double)(parDef.LineSpacing) / 2.0 + 1),
                parDef.ParagraphSpacingBefore == 0 ? 0.0 : (((double)(parDef.ParagraphSpacingBefore) / 2.0 + 1) * (((double)parDef.LineSpacing / 2.0 + 1))),
                parDef.ParagraphSpacingAfter == 0 ? 0.0 : (((double)(parDef.ParagraphSpacingAfter) / 2.0 + 1) * (((double)parDef.LineSpacing / 2.0 + 1))),
                leftMargin, rightMargin, firstLeftMargin, 0, listMode);

            // InfoPath form templates test a different set of hide bits when deciding whether a
            // paragraph is always hidden.
            var flag_matchForHideWhen = ParagraphFlags.PABFLAG_HIDEBITS;
            if (_isInfoPathFormTemplate)
            {
                flag_matchForHideWhen = ParagraphFlags.PABGLAG_HIDEBITS_IP;
            }
            if ((flags & flag_matchForHideWhen) != 0)
            {
                pd.Hidden = true;
            }
            // For a form field that has an entry in FormHideFlagDict, that value overrides Hidden
            // and can un-hide the paragraph. In that case KeepWithNext is not set, even if both
            // keep flags are present.
            var key = _formNoteID + "_" + _currentFieldName;
            bool flagtmp;
            if (_selectHideFormFlag && NotesUtils.FormHideFlagDict.TryGetValue(key, out flagtmp))
            {
                pd.Hidden = flagtmp;
            }
            else if ((flags & ParagraphFlags.PABFLAG_KEEP_WITH_NEXT) != 0 &&
                (flags & ParagraphFlags.PABFLAG_KEEP_TOGETHER) != 0)
            {
                pd.KeepWithNext = true;
            }

            // When hidden fields are to be extracted, the hide-if flag is cleared, so the
            // hide-when handlers never hide this definition.
            if (_customOptions.ExtractFieldHiddenByFormula)
            {
                pd.HideIfFlag = false;
            }
            else
            {
                pd.HideIfFlag = (flags & ParagraphFlags.PABFLAG_HIDE_IF) == ParagraphFlags.PABFLAG_HIDE_IF;
            }

            // Only the first definition seen outside a cell for a given PABID is stored; it is
            // reprocessed if a later reference to it occurs inside a cell.
            if (_doc.CurrentTable != null && _doc.CurrentTable.CurrentCell != null)
            {
                pd.IsPadDefInsideTableCell = true;
            }
            else { pd.IsPadDefInsideTableCell = false; if (!_padDefOutsideOfTableCell.ContainsKey(parDef.PABID)) _padDefOutsideOfTableCell.Add(parDef.PABID, new CDPadDefStruct(parDef, margins)); }
            _doc.AddParagraphDefinition(pd);
            // Right-to-left definitions become current here at once, and the following reference
            // record skips its own SetParagraphDefinition.
            if (_bidiRtlReading)
            {
                _doc.SetParagraphDefinition(pd);
            }
        }
        #endregion
    }
}
