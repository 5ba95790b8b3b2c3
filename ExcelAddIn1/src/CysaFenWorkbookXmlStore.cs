/*
 * Stores workbook state as a Custom XML part in the workbook, found by the state namespace. Load
 * and save both start with TrySelectBestPart: it parses each part in the namespace, keeps those
 * whose state validates, and returns the one with the latest UpdatedUtc. Saving validates the
 * state, serializes it and reparses the text. It then rewrites the chosen part and reads it back,
 * or adds a new part if none was chosen. The rewrite tries LoadXML first and rebuilds through the
 * DOM if that throws. If the reread fails, the previous XML is put back where possible; if it
 * passes, the other parts in the namespace are deleted. COM wrappers obtained on the way are
 * released in finally blocks.
 */
using System;
using System.Xml.Linq;
using Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    /// <summary>
    /// Keeps CysaFen state in the workbook's Custom XML parts under one namespace. Load picks the
    /// newest valid part. Save rewrites that part in place and then deletes the other copies.
    /// </summary>
    public sealed class CysaFenWorkbookXmlStore
    {
        /// <summary>
        /// Root local name that the DOM rewrite compares, ordinally, against the existing part's
        /// root. The namespace URI is passed as a separate literal alongside it.
        /// </summary>
        private const string RootLocalName = "cysaFenWorkbook";

        /// <summary>
        /// Returns null for a null workbook, when no part validates, or on any exception. Failures
        /// are logged and never thrown to the caller.
        /// </summary>
        public CysaFenWorkbookState Load(Workbook workbook)
        {
            if (workbook == null) { return null; }
            try
            {
                CysaFenWorkbookState state;
                string error;
                Microsoft.Office.Core.CustomXMLPart authorityPart;
                // On success, state is the parsed content of the part with the latest UpdatedUtc,
                // so a stale duplicate never wins over a newer one.
                if (!TrySelectBestPart(workbook, out authorityPart, out state, out error))
                {
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        CysaFenDebugLog.Log("WorkbookXml", "Load: " + error);
                    }
                    return null;
                }
                return state;
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("WorkbookXml", "Load failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reduces the detailed result to its Success flag, so callers of this overload lose the
        /// failure message.
        /// </summary>
        public bool Save(Workbook workbook, CysaFenWorkbookState state)
        {
            return SaveDetailed(workbook, state).Success;
        }

        /// <summary>
        /// Checks run in a fixed order: null inputs, state validation, serialization with reparse,
        /// and only then any change to the workbook. A state that fails an early check leaves the
        /// workbook's parts untouched.
        /// </summary>
        public CysaFenXmlSaveResult SaveDetailed(Workbook workbook, CysaFenWorkbookState state)
        {
            if (workbook == null || state == null)
            {
                return CysaFenXmlSaveResult.Fail("Workbook or state is null.");
            }

            string error;
            // Validating before serializing keeps an invalid state from ever being written. The
            // validator's message becomes the failure text.
            if (!state.Validate(out error))
            {
                CysaFenDebugLog.Log("WorkbookXml", "Refused save: " + error);
                return CysaFenXmlSaveResult.Fail(error);
            }

            string xml;
            // The serialized text must pass both the core parser and a round trip through
            // FromXDocument before it is written.
            if (!TrySerializeValidated(state, out xml, out error))
            {
                CysaFenDebugLog.Log("WorkbookXml", "Serialize failed: " + error);
                return CysaFenXmlSaveResult.Fail(error);
            }

            Microsoft.Office.Core.CustomXMLParts parts = null;
            Microsoft.Office.Core.CustomXMLPart existing = null;
            try
            {
                parts = workbook.CustomXMLParts;
                if (parts == null)
                {
                    return CysaFenXmlSaveResult.Fail("CustomXMLParts collection is unavailable.");
                }

                CysaFenWorkbookState preState;
                string preError;
                // Only the chosen part matters here, so the bool and error are ignored. With no
                // valid part, existing stays null and the save goes to AddNewPart, which leaves
                // any invalid parts in the namespace where they are.
                TrySelectBestPart(workbook, out existing, out preState, out preError);
                if (existing != null)
                {
                    string previousXml = null;
                    // The current XML is captured for rollback. If it can't be read, previousXml
                    // stays null and TryRestorePreviousXml later returns false without trying.
                    try { previousXml = existing.XML; } catch { previousXml = null; }

                    string updateError;
                    // Rewriting the chosen part keeps its Id, which DeleteOtherParts uses to spare
                    // it. A failed write returns before any duplicate is removed.
                    if (!TryUpdateExistingPart(existing, xml, out updateError))
                    {
                        string msg = "In-place Custom XML update failed: " + updateError;
                        CysaFenDebugLog.Log("WorkbookXml", msg);
                        return CysaFenXmlSaveResult.Fail(msg);
                    }

                    string partError;
                    // Validation reads the XML back from the part itself, so it checks what the
                    // workbook now holds, not the string that was sent.
                    if (!TryValidatePartXml(existing, out partError))
                    {
                        bool restored = TryRestorePreviousXml(existing, previousXml);
                        string msg = "Post-write validation failed: " + partError
                            + (restored ? " (previous XML restored)." : " (previous XML could not be restored).");
                        CysaFenDebugLog.Log("WorkbookXml", msg);
                        return CysaFenXmlSaveResult.Fail(msg);
                    }

                    // Duplicates are removed only after the kept part has passed validation. A
                    // failed write therefore leaves the older copies available to a later Load.
                    int deleted = DeleteOtherParts(parts, existing);
                    if (deleted > 0)
                    {
                        CysaFenDebugLog.Log("WorkbookXml", "Removed duplicate CysaFen parts: " + deleted);
                    }
                    // The first argument is true here and false from AddNewPart, which separates
                    // an in-place update from a newly added part.
                    return CysaFenXmlSaveResult.Ok(true, deleted);
                }

                return AddNewPart(parts, xml);
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("WorkbookXml", "Save failed: " + ex.Message);
                return CysaFenXmlSaveResult.Fail(ex.Message);
            }
            finally
            {
                // existing came from TrySelectBestPart unreleased, so this method owns it and must
                // release it even when an exception was thrown.
                Release(existing);
                Release(parts);
            }
        }

        /// <summary>
        /// Overload that fixes the root name and namespace to this store's schema for the DOM
        /// fallback.
        /// </summary>
        private static bool TryUpdateExistingPart(
            Microsoft.Office.Core.CustomXMLPart part,
            string xml,
            out string error)
        {
            return TryUpdateExistingPart(
                part,
                xml,
                RootLocalName,
                "urn:cysafen:workbook-state:v2",
                out error);
        }

        /// <summary>
        /// Tries LoadXML first. Any exception from it is logged and treated as a cue to rebuild the
        /// part node by node through TryRewritePartViaDom.
        /// </summary>
        internal static bool TryUpdateExistingPart(
            Microsoft.Office.Core.CustomXMLPart part,
            string xml,
            string rootLocalName,
            string namespaceUri,
            out string error)
        {
            error = null;
            if (part == null)
            {
                error = "Part is null.";
                return false;
            }

            try
            {
                part.LoadXML(xml);
                return true;
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log(
                    "WorkbookXml",
                    "LoadXML unavailable, rewriting via DOM: " + ex.Message);
            }

            return TryRewritePartViaDom(part, xml, rootLocalName, namespaceUri, out error);
        }

        /// <summary>
        /// Puts the captured XML back using the same two strategies as a write: LoadXML, then the
        /// DOM rebuild. A null or blank previous text returns false at once.
        /// </summary>
        private static bool TryRestorePreviousXml(
            Microsoft.Office.Core.CustomXMLPart part,
            string previousXml)
        {
            if (part == null || string.IsNullOrWhiteSpace(previousXml))
            {
                return false;
            }

            try
            {
                part.LoadXML(previousXml);
                return true;
            }
            catch (Exception ex)
            {
                CysaFenDebugLog.Log("WorkbookXml", "Rollback LoadXML failed: " + ex.Message);
            }

            string error;
            if (TryRewritePartViaDom(
                part,
                previousXml,
                RootLocalName,
                "urn:cysafen:workbook-state:v2",
                out error))
            {
                return true;
            }

            CysaFenDebugLog.Log("WorkbookXml", "Rollback DOM rewrite failed: " + error);
            return false;
        }

        /// <summary>
        /// Rebuilds the part's content under its existing root. It parses the new text, checks that
        /// the part's root name and namespace match, deletes all child nodes, replaces the root
        /// attributes, then appends each top-level node of the new root as a subtree.
        /// </summary>
        private static bool TryRewritePartViaDom(
            Microsoft.Office.Core.CustomXMLPart part,
            string xml,
            string rootLocalName,
            string namespaceUri,
            out string error)
        {
            error = null;
            XDocument source;
            try
            {
                // LoadOptions.None drops insignificant whitespace, so formatting-only text nodes
                // are not carried into the part.
                source = XDocument.Parse(xml, LoadOptions.None);
            }
            catch (Exception ex)
            {
                error = "Parse failed: " + ex.Message;
                return false;
            }

            XElement newRoot = source.Root;
            if (newRoot == null)
            {
                error = "Serialized XML has no root.";
                return false;
            }

            Microsoft.Office.Core.CustomXMLNode docEl = null;
            try
            {
                docEl = part.DocumentElement;
                if (docEl == null)
                {
                    error = "DocumentElement is null.";
                    return false;
                }

                string existingLocal = null;
                string existingNamespace = null;
                try { existingLocal = docEl.BaseName; } catch { }
                try { existingNamespace = docEl.NamespaceURI; } catch { }

                // Both checks are ordinal and exact. If the BaseName or NamespaceURI read failed,
                // the value stays null and the rewrite is refused.
                if (!string.Equals(existingLocal, rootLocalName, StringComparison.Ordinal) ||
                    !string.Equals(existingNamespace, namespaceUri, StringComparison.Ordinal))
                {
                    error = string.Format(
                        "Existing Custom XML root does not match CysaFen schema ({0}:{1}).",
                        existingNamespace ?? "<null>",
                        existingLocal ?? "<null>");
                    return false;
                }

                // Deletes FirstChild until none remains. An exception while reading FirstChild
                // counts as an empty root and ends the loop, while a failed Delete aborts the
                // rewrite.
                while (true)
                {
                    Microsoft.Office.Core.CustomXMLNode first = null;
                    try
                    {
                        first = docEl.FirstChild;
                    }
                    catch
                    {
                        first = null;
                    }

                    if (first == null)
                    {
                        break;
                    }

                    try
                    {
                        first.Delete();
                    }
                    catch (Exception ex)
                    {
                        error = "Failed clearing previous child nodes: " + ex.Message;
                        return false;
                    }
                    finally
                    {
                        Release(first);
                    }
                }

                // Attributes are replaced after the children are cleared and before new children
                // are added. A failure here leaves the root empty of children.
                if (!TrySyncRootAttributes(docEl, newRoot, namespaceUri, out error))
                {
                    return false;
                }

                // A failed append returns at once, leaving the earlier children in place and the
                // rest missing.
                foreach (string childXml in BuildDomRewriteChildXml(newRoot))
                {
                    try
                    {
                        docEl.AppendChildSubtree(childXml);
                    }
                    catch (Exception ex)
                    {
                        error = "AppendChildSubtree failed: " + ex.Message;
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                Release(docEl);
            }
        }

        /// <summary>
        /// Removes every attribute from the part's root, then writes each non-namespace-declaration
        /// attribute of the new root. Any failure returns false, with the partial state left as is.
        /// </summary>
        private static bool TrySyncRootAttributes(
            Microsoft.Office.Core.CustomXMLNode docEl,
            XElement newRoot,
            string namespaceUri,
            out string error)
        {
            error = null;
            if (docEl == null || newRoot == null)
            {
                error = "Root attribute sync missing node.";
                return false;
            }

            Microsoft.Office.Core.CustomXMLNodes attrs = null;
            try
            {
                try
                {
                    attrs = docEl.Attributes;
                }
                catch
                {
                    attrs = null;
                }

                if (attrs != null)
                {
                    // Attributes are deleted from the highest 1-based index down, so removals
                    // never shift the ones still to visit. With Count 3 the order is 3, 2, 1.
                    for (int i = attrs.Count; i >= 1; i--)
                    {
                        Microsoft.Office.Core.CustomXMLNode attr = null;
                        try
                        {
                            attr = attrs[i];
                            if (attr != null)
                            {
                                attr.Delete();
                            }
                        }
                        catch (Exception ex)
                        {
                            error = "Failed clearing root attribute: " + ex.Message;
                            return false;
                        }
                        finally
                        {
                            Release(attr);
                        }
                    }
                }

                foreach (XAttribute attribute in newRoot.Attributes())
                {
                    // Namespace declarations are skipped because the part's root already carries
                    // its namespace, and writing them as attributes would duplicate it.
                    if (attribute.IsNamespaceDeclaration)
                    {
                        continue;
                    }

                    string localName = attribute.Name.LocalName;
                    string ns = attribute.Name.NamespaceName ?? string.Empty;
                    // An attribute in the root's own namespace is written with an empty namespace,
                    // so it ends up unqualified on the root.
                    if (string.Equals(ns, namespaceUri, StringComparison.Ordinal))
                    {
                        ns = string.Empty;
                    }

                    try
                    {
                        docEl.AppendChildNode(
                            localName,
                            ns,
                            Microsoft.Office.Core.MsoCustomXMLNodeType.msoCustomXMLNodeAttribute,
                            attribute.Value ?? string.Empty);
                    }
                    catch (Exception ex)
                    {
                        error = "Failed writing root attribute '" + localName + "': " + ex.Message;
                        return false;
                    }
                }

                return true;
            }
            finally
            {
                Release(attrs);
            }
        }

        /// <summary>
        /// First adds an empty root in the CysaFen namespace and fills it through the same update
        /// path used for existing parts. If that fails, the skeleton is deleted and the full XML is
        /// added directly.
        /// </summary>
        private static CysaFenXmlSaveResult AddNewPart(
            Microsoft.Office.Core.CustomXMLParts parts,
            string xml)
        {
            if (parts == null)
            {
                return CysaFenXmlSaveResult.Fail("CustomXMLParts collection is unavailable.");
            }

            Microsoft.Office.Core.CustomXMLPart part = null;
            try
            {
                // The skeleton's root name and namespace match what TryRewritePartViaDom checks,
                // so the DOM fallback can fill it.
                string skeleton = "<cysaFenWorkbook xmlns=\"urn:cysafen:workbook-state:v2\"/>";
                try
                {
                    part = parts.Add(skeleton, Type.Missing);
                }
                catch (Exception ex)
                {
                    CysaFenDebugLog.Log("WorkbookXml", "Skeleton Add failed, adding full XML: " + ex.Message);
                    part = null;
                }

                if (part != null)
                {
                    string fillError;
                    // The && short-circuits, so fillError holds the message from whichever step
                    // failed first.
                    if (TryUpdateExistingPart(part, xml, out fillError) &&
                        TryValidatePartXml(part, out fillError))
                    {
                        return CysaFenXmlSaveResult.Ok(false, 0);
                    }

                    CysaFenDebugLog.Log("WorkbookXml", "Skeleton fill failed (" + fillError + "); replacing with full Add.");
                    // The failed skeleton is deleted so that an empty or invalid part doesn't stay
                    // in the namespace next to the full Add.
                    try { part.Delete(); } catch { }
                    Release(part);
                    part = null;
                }

                part = parts.Add(xml, Type.Missing);
                if (part == null)
                {
                    return CysaFenXmlSaveResult.Fail("CustomXMLParts.Add returned null.");
                }

                string validateError;
                if (!TryValidatePartXml(part, out validateError))
                {
                    // A new part that fails the reread is deleted, so the save leaves no invalid
                    // part behind.
                    try { part.Delete(); } catch { }
                    string msg = "New part failed validation: " + validateError;
                    CysaFenDebugLog.Log("WorkbookXml", msg);
                    return CysaFenXmlSaveResult.Fail(msg);
                }

                return CysaFenXmlSaveResult.Ok(false, 0);
            }
            finally
            {
                Release(part);
            }
        }

        /// <summary>
        /// True when the namespace holds at least one part, valid or not. Any COM exception yields
        /// false.
        /// </summary>
        public bool HasCysaFenXml(Workbook workbook)
        {
            if (workbook == null) { return false; }
            Microsoft.Office.Core.CustomXMLParts parts = null;
            Microsoft.Office.Core.CustomXMLParts matches = null;
            try
            {
                parts = workbook.CustomXMLParts;
                matches = parts == null
                    ? null
                    : parts.SelectByNamespace("urn:cysafen:workbook-state:v2");
                return matches != null && matches.Count > 0;
            }
            catch { return false; }
            finally
            {
                Release(matches);
                Release(parts);
            }
        }

        /// <summary>
        /// Counts every part in the namespace, including ones Load would skip as invalid. Any COM
        /// exception yields 0.
        /// </summary>
        public int CountCysaFenParts(Workbook workbook)
        {
            if (workbook == null) { return 0; }
            Microsoft.Office.Core.CustomXMLParts parts = null;
            Microsoft.Office.Core.CustomXMLParts matches = null;
            try
            {
                parts = workbook.CustomXMLParts;
                matches = parts == null
                    ? null
                    : parts.SelectByNamespace("urn:cysafen:workbook-state:v2");
                return matches == null ? 0 : matches.Count;
            }
            catch
            {
                return 0;
            }
            finally
            {
                Release(matches);
                Release(parts);
            }
        }

        /// <summary>
        /// Serializes each direct child node of the new root, text nodes included, as compact XML
        /// for AppendChildSubtree. Nodes that serialize to empty strings are skipped, and a null
        /// root gives an empty list.
        /// </summary>
        internal static System.Collections.Generic.List<string> BuildDomRewriteChildXml(XElement newRoot)
        {
            var children = new System.Collections.Generic.List<string>();
            if (newRoot == null)
            {
                return children;
            }

            foreach (XNode node in newRoot.Nodes())
            {
                if (node == null)
                {
                    continue;
                }

                string xml = node.ToString(SaveOptions.DisableFormatting);
                if (string.IsNullOrEmpty(xml))
                {
                    continue;
                }

                children.Add(xml);
            }

            return children;
        }

        private static bool TrySerializeValidated(
            CysaFenWorkbookState state,
            out string xml,
            out string error)
        {
            xml = null;
            error = null;
            try
            {
                // The body is serialized with DisableFormatting, so only the declaration line and
                // a newline precede the compact body.
                XDocument doc = state.ToXDocument();
                xml = doc.Declaration != null
                    ? doc.Declaration.ToString() + Environment.NewLine + doc.ToString(SaveOptions.DisableFormatting)
                    : doc.ToString(SaveOptions.DisableFormatting);

                // The core library's parser must also accept the exact text that will be written.
                if (!CysaFenCoreBridge.TryValidateCanonicalXml(xml, out error))
                {
                    return false;
                }

                // If FromXDocument returns null, error is still null, so the fallback message
                // fills it.
                CysaFenWorkbookState roundTrip = CysaFenWorkbookState.FromXDocument(XDocument.Parse(xml));
                if (roundTrip == null || !roundTrip.Validate(out error))
                {
                    error = error ?? "Round-trip produced null state.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads the part's stored XML, parses it keeping whitespace, and runs the state validator.
        /// A blank XML, a parse failure or a null state all return false with a message.
        /// </summary>
        private static bool TryValidatePartXml(Microsoft.Office.Core.CustomXMLPart part, out string error)
        {
            error = null;
            if (part == null)
            {
                error = "Part is null.";
                return false;
            }

            try
            {
                string xml = part.XML;
                if (string.IsNullOrWhiteSpace(xml))
                {
                    error = "Part XML is empty.";
                    return false;
                }

                CysaFenWorkbookState state = CysaFenWorkbookState.FromXDocument(
                    XDocument.Parse(xml, LoadOptions.PreserveWhitespace));
                if (state == null || !state.Validate(out error))
                {
                    error = error ?? "Part state is invalid.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Walks the namespace matches by 1-based index. It skips parts whose XML is blank, whose
        /// state fails to parse or validate, or whose access throws. The survivors are sorted by
        /// parsed UpdatedUtc, latest first. The caller owns the returned part, and all other
        /// candidates are released here.
        /// </summary>
        private static bool TrySelectBestPart(
            Workbook workbook,
            out Microsoft.Office.Core.CustomXMLPart authority,
            out CysaFenWorkbookState state,
            out string error)
        {
            authority = null;
            state = null;
            error = null;

            Microsoft.Office.Core.CustomXMLParts parts = null;
            Microsoft.Office.Core.CustomXMLParts matches = null;
            var validCandidates = new System.Collections.Generic.List<Tuple<Microsoft.Office.Core.CustomXMLPart, CysaFenWorkbookState, DateTime>>();
            try
            {
                parts = workbook.CustomXMLParts;
                if (parts == null)
                {
                    error = "CustomXMLParts collection is unavailable.";
                    return false;
                }

                matches = parts.SelectByNamespace("urn:cysafen:workbook-state:v2");
                if (matches == null || matches.Count < 1)
                {
                    error = "No CysaFen Custom XML part found.";
                    return false;
                }

                for (int i = 1; i <= matches.Count; i++)
                {
                    Microsoft.Office.Core.CustomXMLPart candidate = null;
                    try
                    {
                        candidate = matches[i];
                        var xml = candidate != null ? candidate.XML : null;
                        if (string.IsNullOrWhiteSpace(xml))
                        {
                            continue;
                        }

                        var candidateState = CysaFenWorkbookState.FromXDocument(XDocument.Parse(xml, LoadOptions.PreserveWhitespace));
                        string candidateError;
                        if (candidateState == null || !candidateState.Validate(out candidateError))
                        {
                            continue;
                        }

                        var candidateUtc = ParseUpdatedUtc(candidateState.UpdatedUtc);
                        validCandidates.Add(Tuple.Create(candidate, candidateState, candidateUtc));
                        // Clearing candidate keeps the finally block from releasing a wrapper that
                        // the list now owns.
                        candidate = null;
                    }
                    catch
                    {
                    }
                    finally
                    {
                        Release(candidate);
                    }
                }

                if (validCandidates.Count == 0)
                {
                    error = "No valid CysaFen Custom XML part found among " + matches.Count + " candidate(s).";
                    return false;
                }

                // The comparator is reversed, giving a descending order. List.Sort is unstable, so
                // the winner among parts with equal timestamps is not fixed.
                validCandidates.Sort((left, right) => right.Item3.CompareTo(left.Item3));
                authority = validCandidates[0].Item1;
                state = validCandidates[0].Item2;

                for (int i = 1; i < validCandidates.Count; i++)
                {
                    Release(validCandidates[i].Item1);
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // On an exception, no part is handed out, so every collected wrapper is released.
                foreach (var temp in validCandidates)
                {
                    Release(temp.Item1);
                }
                return false;
            }
            finally
            {
                Release(matches);
                Release(parts);
            }
        }

        /// <summary>
        /// Deletes namespace parts whose Id differs from the kept part's Id, compared
        /// case-insensitively. It walks from the highest index down, and the returned count is used
        /// for logging. A failed deletion is logged and the walk goes on.
        /// </summary>
        private static int DeleteOtherParts(
            Microsoft.Office.Core.CustomXMLParts parts,
            Microsoft.Office.Core.CustomXMLPart keep)
        {
            if (parts == null || keep == null)
            {
                return 0;
            }

            Microsoft.Office.Core.CustomXMLParts matches = null;
            int deleted = 0;
            try
            {
                matches = parts.SelectByNamespace("urn:cysafen:workbook-state:v2");
                // With one match or none there are no duplicates to remove.
                if (matches == null || matches.Count <= 1)
                {
                    return 0;
                }

                string keepId = null;
                try { keepId = keep.Id; } catch { keepId = null; }

                for (int i = matches.Count; i >= 1; i--)
                {
                    Microsoft.Office.Core.CustomXMLPart candidate = null;
                    try
                    {
                        candidate = matches[i];
                        string id = null;
                        try { id = candidate != null ? candidate.Id : null; } catch { id = null; }
                        if (!string.IsNullOrWhiteSpace(keepId) &&
                            string.Equals(id, keepId, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (candidate != null)
                        {
                            candidate.Delete();
                        }
                        deleted++;
                    }
                    catch (Exception ex)
                    {
                        CysaFenDebugLog.Log("WorkbookXml", "Failed deleting duplicate part: " + ex.Message);
                    }
                    finally
                    {
                        Release(candidate);
                    }
                }
            }
            finally
            {
                Release(matches);
            }

            return deleted;
        }

        /// <summary>
        /// Missing or unparsable text gives DateTime.MinValue, so such a part sorts after every
        /// part with a readable timestamp. RoundtripKind keeps a Z or offset designator, and
        /// ToUniversalTime treats a value with no designator as local time.
        /// </summary>
        private static DateTime ParseUpdatedUtc(string value)
        {
            DateTime parsed;
            if (!string.IsNullOrWhiteSpace(value) &&
                DateTime.TryParse(
                    value,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out parsed))
            {
                return parsed.ToUniversalTime();
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Exceptions from ReleaseComObject are swallowed, including the one thrown for an object
        /// that is not a COM wrapper.
        /// </summary>
        private static void Release(object comObject)
        {
            if (comObject == null) { return; }
            try { System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject); }
            catch { }
        }
    }
}
