/*
 * Runs the Doc Sync dialog's three-step flow: button state during a run and on cancel, named
 * document groups, the per-group OCR flag on mapping rows, and the sample range read from Excel.
 * Each group stores a case-insensitive set of normalized document paths plus a flag meaning
 * "select everything available". The checked list box shows one group at a time, and
 * PersistDisplayedDocumentGroupSelection copies its check states back into the group last shown
 * before selections are read, groups change or the list is rebuilt. Excel selection events and
 * document-manager events can arrive off the UI thread, so they are marshalled with BeginInvoke.
 * Suppression flags stop programmatic control updates from being treated as user edits.
 */
using Cyotek.Windows.Forms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Forms;

namespace ExcelAddIn1
{
    public sealed partial class DocSyncForm : Form
    {
        /// <summary>
        /// Step indicators are stored 0-based while _activeStep is 1-based, so _activeStep 2
        /// highlights _stepIndicators[1]. Badge and title labels are found by their Tag, and only
        /// inside TableLayoutPanels that are direct children of each indicator panel.
        /// </summary>
        private void UpdateStepper()
        {
            for (int i = 0; i < _stepIndicators.Count; i++)
            {
                bool active = i + 1 == _activeStep;
                var panel = _stepIndicators[i];
                panel.BackColor = active ? Color.White : Color.FromArgb(245, 247, 250);
                panel.BorderStyle = active ? BorderStyle.FixedSingle : BorderStyle.None;
                foreach (var child in panel.Controls)
                {
                    if (child is TableLayoutPanel tl)
                    {
                        foreach (Control c in tl.Controls)
                        {
                            if (c.Tag as string == "step-badge" && c is Label badge)
                            {
                                badge.BackColor = active ? ColorTranslator.FromHtml("#8bd0b6") : Color.FromArgb(225, 234, 245);
                                badge.ForeColor = active ? Color.White : ColorTranslator.FromHtml("#8bd0b6");
                            }
                            else if (c.Tag as string == "step-title" && c is Label title)
                            {
                                title.ForeColor = active ? (_useDarkTheme ? Color.White : Color.Black) : (_useDarkTheme ? Color.Gainsboro : Color.FromArgb(90, 90, 90));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// While a run is active, Back, Next and Match are all disabled whatever the step.
        /// Otherwise step 1 needs sample data, step 2 needs a selection in some group, and any
        /// other step enables only Match.
        /// </summary>
        private void UpdateNavButtons()
        {
            if (_isDocSyncRunning)
            {
                _backButton.Enabled = false;
                _nextButton.Enabled = false;
                _matchButton.Enabled = false;
                UpdateRunCommandButtons();
                return;
            }

            _backButton.Enabled = _activeStep > 1;

            if (_activeStep == 1)
            {
                _nextButton.Enabled = _sampleHasData;
                _matchButton.Enabled = false;
            }
            else if (_activeStep == 2)
            {
                // This call first persists the displayed list, so it can rewrite the displayed
                // group's checked paths as a side effect.
                _nextButton.Enabled = HasAnySelectedDocumentsAcrossGroups();
                _matchButton.Enabled = false;
            }
            else
            {
                _nextButton.Enabled = false;
                _matchButton.Enabled = true;
            }

            UpdateRunCommandButtons();
        }

        /// <summary>
        /// Each button is null-checked so this can run before the controls exist. Cancel stays
        /// disabled once cancellation has been requested, so a second click cannot signal again.
        /// </summary>
        private void UpdateRunCommandButtons()
        {
            if (_cancelRunButton != null)
            {
                _cancelRunButton.Enabled = _isDocSyncRunning && !(_docSyncCancellationSource?.IsCancellationRequested ?? false);
            }

            if (_closeButton != null)
            {
                _closeButton.Enabled = !_isDocSyncRunning;
            }

            if (_dockButton != null)
            {
                _dockButton.Enabled = !_isDocSyncRunning;
            }
        }

        /// <summary>
        /// Only signals the token and updates the UI. The run state itself is left set, so the code
        /// that ends the run must still call SetDocSyncRunState(false).
        /// </summary>
        private void RequestDocSyncCancellation()
        {
            if (!_isDocSyncRunning)
            {
                return;
            }

            // The field is read once so the null check and the Cancel call act on the same
            // instance.
            var cancellationSource = _docSyncCancellationSource;
            if (cancellationSource == null || cancellationSource.IsCancellationRequested)
            {
                UpdateRunCommandButtons();
                return;
            }

            try
            {
                // Cancel can throw if the source is being torn down as the run ends; the catch
                // keeps that from reaching the button handler.
                cancellationSource.Cancel();
            }
            catch
            {
                // Ignore cancellation races while the background processing loop is stopping.
            }

            if (_statusLabel != null)
            {
                _statusLabel.Text = "Cancelling Doc Sync...";
            }

            UpdateRunCommandButtons();
        }

        /// <summary>
        /// The cancellation source is kept only while running; passing false drops the reference
        /// without disposing it. UpdateNavButtons then recomputes every button, including the run
        /// command buttons.
        /// </summary>
        private void SetDocSyncRunState(bool isRunning, CancellationTokenSource cancellationSource = null)
        {
            _isDocSyncRunning = isRunning;
            _docSyncCancellationSource = isRunning ? cancellationSource : null;
            UpdateNavButtons();
        }

        /// <summary>
        /// Lets a background run check that it is still the current one. A run whose source has
        /// been replaced or cancelled gets false even if some other run is now active.
        /// </summary>
        private bool IsCurrentDocSyncRun(CancellationTokenSource cancellationSource)
        {
            return _isDocSyncRunning
                && cancellationSource != null
                && ReferenceEquals(_docSyncCancellationSource, cancellationSource)
                && !cancellationSource.IsCancellationRequested;
        }

        /// <summary>
        /// Step 1 re-reads the live Excel selection and shows a message, not silent, before
        /// advancing. Step 2 saves the visible checks, needs at least one selected document in any
        /// group, then fills mapping rows from the sample before step 3. On step 3 the click does
        /// nothing.
        /// </summary>
        private void HandleNextClick(object sender, EventArgs e)
        {
            if (_activeStep == 1)
            {
                RefreshSampleRangeFromSelection(silent: false);
                if (!_sampleHasData)
                {
                    MessageBox.Show("No data exists within the selected range. Please select data to proceed.", "Doc Sync", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Re-applying step 1 refreshes the stepper and buttons even though the step
                    // does not change.
                    SetActiveStep(1);
                    return;
                }
                SetActiveStep(2);
                return;
            }

            if (_activeStep == 2)
            {
                PersistDisplayedDocumentGroupSelection();
                if (!HasAnySelectedDocumentsAcrossGroups())
                {
                    MessageBox.Show("Select at least one document in at least one group to continue.", "Doc Sync", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                AutoPopulateMappingRowsFromSampleIfNeeded(false);
                SetActiveStep(3);
                return;
            }
        }

        /// <summary>
        /// Keeps two rules: at least one group exists, and _activeDocumentGroupId names one of them
        /// (compared case-insensitively). A stale or blank id falls back to the first group.
        /// </summary>
        private void EnsureDocumentGroupsInitialized()
        {
            if (_documentGroups.Count > 0)
            {
                if (string.IsNullOrWhiteSpace(_activeDocumentGroupId)
                    || !_documentGroups.Any(group => string.Equals(group.Id, _activeDocumentGroupId, StringComparison.OrdinalIgnoreCase)))
                {
                    _activeDocumentGroupId = _documentGroups[0].Id;
                }

                return;
            }

            // The first default group is created with selectAllDocuments true, so it starts with
            // every available path checked and keeps its auto-select flag until the user edits the
            // list.
            var defaultGroup = CreateDocumentGroup(GetNextDefaultGroupName(), selectAllDocuments: true);
            _documentGroups.Add(defaultGroup);
            _activeDocumentGroupId = defaultGroup.Id;
        }

        /// <summary>
        /// Returns a group without adding it to _documentGroups; callers add it. A supplied id is
        /// kept so saved state and mapping rows still resolve; otherwise a 32-hex-digit Guid ("N"
        /// format) is used. Names are trimmed, and blank names get the next free default name.
        /// </summary>
        private DocSyncGroupDefinition CreateDocumentGroup(string name = null, bool selectAllDocuments = false, string id = null)
        {
            var group = new DocSyncGroupDefinition
            {
                Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("N") : id,
                Name = string.IsNullOrWhiteSpace(name) ? GetNextDefaultGroupName() : name.Trim(),
                AutoSelectAllAvailableDocuments = selectAllDocuments
            };

            if (selectAllDocuments)
            {
                foreach (var documentPath in GetAvailableDocumentPaths())
                {
                    group.CheckedDocumentPaths.Add(documentPath);
                }
            }

            return group;
        }

        /// <summary>
        /// Returns the lowest "Group n" that no existing name matches, ignoring case. For groups
        /// named "Group 1" and "group 3", the first try fails and the result is "Group 2". It
        /// always ends because only a finite number of names can be taken.
        /// </summary>
        private string GetNextDefaultGroupName()
        {
            var index = 1;
            while (true)
            {
                var candidate = $"Group {index}";
                if (_documentGroups.All(group => !string.Equals(group.Name, candidate, StringComparison.OrdinalIgnoreCase)))
                {
                    return candidate;
                }

                index++;
            }
        }

        /// <summary>
        /// Rebuilds all groups from saved UI state. The current list is persisted first, then the
        /// displayed group id is cleared so the later RefreshDocumentList cannot write old check
        /// states into the restored groups. Restored groups never auto-select; their paths are
        /// normalized and blank ones are dropped.
        /// </summary>
        private void ApplyDocumentGroupsFromState(DocSyncUiState state)
        {
            PersistDisplayedDocumentGroupSelection();
            _documentGroups.Clear();
            _documentListDisplayedGroupId = null;

            if (state?.Groups != null && state.Groups.Count > 0)
            {
                foreach (var stateGroup in state.Groups)
                {
                    var group = CreateDocumentGroup(stateGroup.Name, selectAllDocuments: false, id: stateGroup.Id);
                    group.AutoSelectAllAvailableDocuments = false;

                    if (stateGroup.CheckedDocumentPaths != null)
                    {
                        foreach (var path in stateGroup.CheckedDocumentPaths.Select(NormalizeDocumentPath).Where(path => !string.IsNullOrWhiteSpace(path)))
                        {
                            group.CheckedDocumentPaths.Add(path);
                        }
                    }

                    _documentGroups.Add(group);
                }
            }
            else
            {
                var defaultGroup = CreateDocumentGroup(selectAllDocuments: false);
                defaultGroup.AutoSelectAllAvailableDocuments = false;
                if (state?.CheckedDocumentPaths != null)
                {
                    foreach (var path in state.CheckedDocumentPaths.Select(NormalizeDocumentPath).Where(path => !string.IsNullOrWhiteSpace(path)))
                    {
                        defaultGroup.CheckedDocumentPaths.Add(path);
                    }
                }

                _documentGroups.Add(defaultGroup);
            }

            // A group was always added above, so this only resets the active id to the first
            // group; the saved active id then overrides it if it still exists.
            EnsureDocumentGroupsInitialized();
            var desiredActiveGroupId = state?.ActiveDocumentGroupId;
            if (!string.IsNullOrWhiteSpace(desiredActiveGroupId)
                && _documentGroups.Any(group => string.Equals(group.Id, desiredActiveGroupId, StringComparison.OrdinalIgnoreCase)))
            {
                _activeDocumentGroupId = desiredActiveGroupId;
            }
            else
            {
                _activeDocumentGroupId = _documentGroups[0].Id;
            }

            // The selector, mapping-row group choices and document list are refreshed in that
            // order; the list refresh records which group it now shows.
            RefreshDocumentGroupSelector();
            PopulateMappingGroupOptions();
            RefreshDocumentList();
        }

        /// <summary>
        /// The new group starts empty without auto-select and becomes active, so the list is
        /// redrawn with nothing checked.
        /// </summary>
        private void AddDocumentGroup()
        {
            PersistDisplayedDocumentGroupSelection();

            var newGroup = CreateDocumentGroup(selectAllDocuments: false);
            newGroup.AutoSelectAllAvailableDocuments = false;
            _documentGroups.Add(newGroup);
            _activeDocumentGroupId = newGroup.Id;

            RefreshDocumentGroupSelector();
            PopulateMappingGroupOptions();
            RefreshDocumentList();
        }

        /// <summary>
        /// The last remaining group can never be deleted, which matches the Delete button being
        /// disabled at one group.
        /// </summary>
        private void DeleteActiveDocumentGroup()
        {
            if (_documentGroups.Count <= 1)
            {
                return;
            }

            PersistDisplayedDocumentGroupSelection();

            var activeGroup = GetActiveDocumentGroup();
            if (activeGroup == null)
            {
                return;
            }

            var activeIndex = _documentGroups.FindIndex(group => string.Equals(group.Id, activeGroup.Id, StringComparison.OrdinalIgnoreCase));
            if (activeIndex < 0)
            {
                return;
            }

            // The replacement is the first group, or the second when the first is being deleted.
            // For [A, B, C], deleting A picks B and deleting C picks A.
            var replacementGroupId = _documentGroups[activeIndex == 0 ? 1 : 0].Id;
            // Mapping rows that pointed at the deleted group are moved to the replacement. Each
            // takes the OCR value already shared by other rows on that group, or the default; the
            // row is excluded so its own old value is not used.
            foreach (var row in _mappingRows)
            {
                if (!string.Equals(GetSelectedGroupId(row.GroupCombo), activeGroup.Id, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                PopulateGroupComboChoices(row.GroupCombo, replacementGroupId);
                SetUseOcrCheckBoxValue(row.UseOcrCheckBox, GetEffectiveUseOcrForGroup(replacementGroupId, row));
            }

            // The displayed group id still names the removed group, so the persist inside
            // RefreshDocumentList finds no group and drops the deleted group's checks.
            _documentGroups.RemoveAt(activeIndex);
            _activeDocumentGroupId = replacementGroupId;

            RefreshDocumentGroupSelector();
            PopulateMappingGroupOptions();
            RefreshDocumentList();
        }

        /// <summary>
        /// Never returns a stale group: after initialization, an unknown active id falls back to
        /// the first group.
        /// </summary>
        private DocSyncGroupDefinition GetActiveDocumentGroup()
        {
            EnsureDocumentGroupsInitialized();
            return GetDocumentGroupById(_activeDocumentGroupId) ?? _documentGroups.FirstOrDefault();
        }

        /// <summary>
        /// Blank ids return null without searching; otherwise ids match ignoring case.
        /// </summary>
        private DocSyncGroupDefinition GetDocumentGroupById(string groupId)
        {
            if (string.IsNullOrWhiteSpace(groupId))
            {
                return null;
            }

            return _documentGroups.FirstOrDefault(group => string.Equals(group.Id, groupId, StringComparison.OrdinalIgnoreCase));
        }

        private void RefreshDocumentGroupSelector()
        {
            EnsureDocumentGroupsInitialized();
            if (_documentGroupCombo == null)
            {
                return;
            }

            // The flag is raised while the combo's items and selection change in code, so handlers
            // that check it can ignore these changes; finally lowers it even if an exception is
            // thrown.
            _suppressDocumentGroupUiSync = true;

            try
            {
                _documentGroupCombo.BeginUpdate();
                _documentGroupCombo.Items.Clear();
                foreach (var group in _documentGroups)
                {
                    _documentGroupCombo.Items.Add(group);
                }

                // An active id that no group matches falls back to index 0.
                var activeGroupIndex = _documentGroups.FindIndex(group => string.Equals(group.Id, _activeDocumentGroupId, StringComparison.OrdinalIgnoreCase));
                if (activeGroupIndex < 0)
                {
                    activeGroupIndex = 0;
                }

                // Guards the empty-combo case, where index 0 would be out of range.
                if (activeGroupIndex >= 0 && activeGroupIndex < _documentGroupCombo.Items.Count)
                {
                    _documentGroupCombo.SelectedIndex = activeGroupIndex;
                }
            }
            finally
            {
                _documentGroupCombo.EndUpdate();
                _suppressDocumentGroupUiSync = false;
            }

            UpdateActiveDocumentGroupNameBox();
            UpdateDocumentGroupButtons();
        }

        private void UpdateActiveDocumentGroupNameBox()
        {
            if (_documentGroupNameTextBox == null)
            {
                return;
            }

            var activeGroup = GetActiveDocumentGroup();
            // Same suppression as the selector, so setting Text in code is not taken as the user
            // renaming the group.
            _suppressDocumentGroupUiSync = true;

            try
            {
                _documentGroupNameTextBox.Text = activeGroup?.Name ?? string.Empty;
            }
            finally
            {
                _suppressDocumentGroupUiSync = false;
            }
        }

        /// <summary>
        /// Commits the name typed in the text box to the active group. A blank entry gets the next
        /// default name, and the active group's own name counts as taken, so blanking "Group 1"
        /// when it is the only group gives "Group 2". Duplicate typed names are not checked.
        /// </summary>
        private void NormalizeActiveDocumentGroupName()
        {
            var activeGroup = GetActiveDocumentGroup();
            if (activeGroup == null)
            {
                return;
            }

            var typedName = _documentGroupNameTextBox?.Text?.Trim();
            if (string.IsNullOrWhiteSpace(typedName))
            {
                typedName = GetNextDefaultGroupName();
            }

            activeGroup.Name = typedName;
            RefreshDocumentGroupSelector();
            PopulateMappingGroupOptions();
            UpdateDocumentSummary();
        }

        private void UpdateDocumentGroupButtons()
        {
            if (_deleteDocumentGroupButton != null)
            {
                _deleteDocumentGroupButton.Enabled = _documentGroups.Count > 1;
            }
        }

        /// <summary>
        /// Normalized paths of every managed document, in manager order; documents with no usable
        /// path are left out.
        /// </summary>
        private List<string> GetAvailableDocumentPaths()
        {
            var paths = new List<string>();
            for (int i = 0; i < _documentManager.Count; i++)
            {
                var item = GetDocumentItemPath(_documentManager.GetDocument(i));
                if (!string.IsNullOrWhiteSpace(item))
                {
                    paths.Add(item);
                }
            }

            return paths;
        }

        private bool HasAnySelectedDocumentsAcrossGroups()
        {
            PersistDisplayedDocumentGroupSelection();
            return _documentGroups.Any(group => GetSelectedDocumentsForGroup(group).Count > 0);
        }

        /// <summary>
        /// Always false; the group id is not consulted.
        /// </summary>
        private bool GetDefaultUseOcrForGroup(string groupId)
        {
            _ = groupId;
            return false;
        }

        /// <summary>
        /// OCR is one shared setting per group. The first other row on the same group supplies the
        /// value, and the default is used only when no such row exists. A blank group id gives
        /// false.
        /// </summary>
        private bool GetEffectiveUseOcrForGroup(string groupId, MappingRow excludedRow = null)
        {
            if (string.IsNullOrWhiteSpace(groupId))
            {
                return false;
            }

            var existingRow = _mappingRows.FirstOrDefault(row =>
                !ReferenceEquals(row, excludedRow)
                && string.Equals(GetSelectedGroupId(row.GroupCombo), groupId, StringComparison.OrdinalIgnoreCase));

            if (existingRow?.UseOcrCheckBox != null)
            {
                return existingRow.UseOcrCheckBox.Checked;
            }

            return GetDefaultUseOcrForGroup(groupId);
        }

        private void SetUseOcrCheckBoxValue(CheckBox checkBox, bool value)
        {
            if (checkBox == null)
            {
                return;
            }

            // While the flag is up, HandleMappingUseOcrChanged returns early if it runs during
            // this assignment, so a programmatic change does not spread again to the rest of the
            // group.
            _suppressMappingUseOcrSync = true;
            try
            {
                checkBox.Checked = value;
            }
            finally
            {
                _suppressMappingUseOcrSync = false;
            }
        }

        /// <summary>
        /// Copies a value to every other row on the group; the source row is skipped because it
        /// already holds the value.
        /// </summary>
        private void SyncUseOcrAcrossGroup(string groupId, bool value, MappingRow sourceRow = null)
        {
            if (string.IsNullOrWhiteSpace(groupId))
            {
                return;
            }

            foreach (var row in _mappingRows)
            {
                if (ReferenceEquals(row, sourceRow) || !string.Equals(GetSelectedGroupId(row.GroupCombo), groupId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                SetUseOcrCheckBoxValue(row.UseOcrCheckBox, value);
            }
        }

        /// <summary>
        /// True only when the group exists and its current selection, auto-select included,
        /// contains at least one PDF.
        /// </summary>
        private bool GroupHasSelectedPdfDocuments(string groupId)
        {
            var group = GetDocumentGroupById(groupId);
            if (group == null)
            {
                return false;
            }

            var selectedDocuments = GetSelectedDocumentsForGroup(group);
            return selectedDocuments.Any(doc => doc?.IsPdf ?? false);
        }

        /// <summary>
        /// The OCR box is hidden and disabled when the row's group has no selected PDF. Its Checked
        /// value is left alone, so it comes back unchanged.
        /// </summary>
        private void UpdateUseOcrAvailability(MappingRow row)
        {
            if (row?.UseOcrCheckBox == null)
            {
                return;
            }

            var hasPdfDocuments = GroupHasSelectedPdfDocuments(GetSelectedGroupId(row.GroupCombo));
            row.UseOcrCheckBox.Enabled = hasPdfDocuments;
            row.UseOcrCheckBox.Visible = hasPdfDocuments;
        }

        private void UpdateAllUseOcrAvailability()
        {
            foreach (var row in _mappingRows)
            {
                UpdateUseOcrAvailability(row);
            }
        }

        /// <summary>
        /// A row moved to another group adopts that group's shared OCR value from other rows,
        /// excluding itself so its value from the old group is not carried over.
        /// </summary>
        private void HandleMappingGroupChanged(MappingRow row)
        {
            if (row == null)
            {
                return;
            }

            var selectedGroupId = GetSelectedGroupId(row.GroupCombo);
            var effectiveUseOcr = GetEffectiveUseOcrForGroup(selectedGroupId, excludedRow: row);
            SetUseOcrCheckBoxValue(row.UseOcrCheckBox, effectiveUseOcr);
            UpdateUseOcrAvailability(row);
            MarkMappingsAsCustomized();
        }

        /// <summary>
        /// Only user changes spread to the rest of the group; changes made through
        /// SetUseOcrCheckBoxValue are ignored via the suppression flag.
        /// </summary>
        private void HandleMappingUseOcrChanged(MappingRow row)
        {
            if (row?.UseOcrCheckBox == null || _suppressMappingUseOcrSync)
            {
                return;
            }

            var selectedGroupId = GetSelectedGroupId(row.GroupCombo);
            SyncUseOcrAcrossGroup(selectedGroupId, row.UseOcrCheckBox.Checked, sourceRow: row);
            MarkMappingsAsCustomized();
        }

        /// <summary>
        /// Excel selection event. It is ignored during a run, after disposal, or when the current
        /// step does not want it. Off the UI thread it is posted with BeginInvoke, and failures
        /// such as a missing handle are swallowed. Silent mode means background selection changes
        /// never show message boxes.
        /// </summary>
        private void Application_SheetSelectionChange(object sh, Microsoft.Office.Interop.Excel.Range target)
        {
            if (_isDocSyncRunning || this.IsDisposed || this.Disposing || !ShouldRefreshSampleFromSelectionChange(target))
            {
                return;
            }

            if (this.InvokeRequired)
            {
                try
                {
                    this.BeginInvoke(new Action(() => RefreshSampleRangeFromSelection(target, silent: true)));
                }
                catch
                {
                }

                return;
            }

            RefreshSampleRangeFromSelection(target, silent: true);
        }

        /// <summary>
        /// Step 1 takes every selection change. Step 3 takes only multi-area or multi-cell
        /// selections, so clicking one cell does not replace the sample. Other steps take none. COM
        /// errors on Areas fall through to the size check, and errors there count as no refresh.
        /// </summary>
        private bool ShouldRefreshSampleFromSelectionChange(Microsoft.Office.Interop.Excel.Range target)
        {
            if (_activeStep == 1)
            {
                return true;
            }

            if (_activeStep != 3 || target == null)
            {
                return false;
            }

            try
            {
                if (target.Areas != null && target.Areas.Count > 1)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                return target.Rows.Count > 1 || target.Columns.Count > 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Document-manager event, possibly raised off the UI thread; the list is rebuilt on the UI
        /// thread.
        /// </summary>
        private void DocumentManager_DocumentsChanged(object sender, EventArgs e)
        {
            if (this.IsDisposed || this.Disposing)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                try
                {
                    this.BeginInvoke(new Action(RefreshDocumentList));
                }
                catch (ObjectDisposedException)
                {
                    // Dialog is closing; ignore.
                }
                catch (InvalidOperationException)
                {
                    // Handle may not be available while teardown is in progress.
                }

                return;
            }

            RefreshDocumentList();
        }

        /// <summary>
        /// Persists the visible checks first, then rebuilds the list for the active group and
        /// restores the highlighted item by matching its normalized path.
        /// </summary>
        private void RefreshDocumentList()
        {
            if (_documentList == null)
            {
                return;
            }

            PersistDisplayedDocumentGroupSelection();

            string previousDocumentPath = null;
            if (_documentList.SelectedIndex >= 0 && _documentList.SelectedIndex < _documentList.Items.Count)
            {
                if (_documentList.Items[_documentList.SelectedIndex] is DocumentListItem item)
                {
                    previousDocumentPath = GetDocumentItemPath(item.Document);
                }
            }

            var activeGroup = GetActiveDocumentGroup();
            var checkedDocumentPaths = activeGroup?.CheckedDocumentPaths ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _documentList.BeginUpdate();
            _suppressDocumentListSelectionSync = true;

            try
            {
                _documentList.Items.Clear();
                for (int i = 0; i < _documentManager.Count; i++)
                {
                    var doc = _documentManager.GetDocument(i);
                    if (doc == null)
                    {
                        continue;
                    }

                    // When the display name is blank, the original path is used, then a 1-based
                    // label, e.g. "Document 3" for index 2.
                    var displayName = !string.IsNullOrWhiteSpace(doc.DisplayName)
                        ? doc.DisplayName
                        : (doc.OriginalPath ?? $"Document {i + 1}");

                    var documentPath = GetDocumentItemPath(doc);
                    // This reduces to: the path is in the group's set, or the group's auto-select
                    // flag is on. Documents without a usable path are never checked.
                    var isChecked = activeGroup != null
                        && !string.IsNullOrWhiteSpace(documentPath)
                        && (checkedDocumentPaths.Contains(documentPath)
                            || (activeGroup.AutoSelectAllAvailableDocuments && !checkedDocumentPaths.Contains(documentPath)));
                    var itemIndex = _documentList.Items.Add(new DocumentListItem(doc, displayName), isChecked);

                    if (!string.IsNullOrWhiteSpace(previousDocumentPath)
                        && string.Equals(documentPath, previousDocumentPath, StringComparison.OrdinalIgnoreCase))
                    {
                        _documentList.SelectedIndex = itemIndex;
                    }
                }

                // The placeholder is a plain string, not a DocumentListItem, and the list is
                // disabled; both make PersistDisplayedDocumentGroupSelection skip it.
                if (_documentList.Items.Count == 0)
                {
                    _documentList.Items.Add("No documents loaded", CheckState.Unchecked);
                    _documentList.Enabled = false;
                }
                else
                {
                    _documentList.Enabled = true;
                }
            }
            finally
            {
                // Done in finally so the next persist always knows which group these check states
                // belong to, and the suppression flag is always lowered.
                _documentListDisplayedGroupId = activeGroup?.Id;
                _suppressDocumentListSelectionSync = false;
                _documentList.EndUpdate();
            }

            UpdateAllUseOcrAvailability();
            UpdateDocumentSummary();
        }

        /// <summary>
        /// Writes the visible check states into the group the list was last built for, not
        /// necessarily the active one. It skips during a rebuild, when no group is recorded, or
        /// when only the placeholder is shown.
        /// </summary>
        private void PersistDisplayedDocumentGroupSelection()
        {
            if (_documentList == null || _suppressDocumentListSelectionSync || string.IsNullOrWhiteSpace(_documentListDisplayedGroupId))
            {
                return;
            }

            if (!_documentList.Enabled || !_documentList.Items.OfType<DocumentListItem>().Any())
            {
                return;
            }

            var displayedGroup = GetDocumentGroupById(_documentListDisplayedGroupId);
            if (displayedGroup == null)
            {
                return;
            }

            // The set is replaced wholesale and auto-select is turned off, so documents added
            // later are no longer picked up for this group automatically.
            displayedGroup.CheckedDocumentPaths.Clear();
            foreach (var item in _documentList.CheckedItems.OfType<DocumentListItem>())
            {
                var documentPath = GetDocumentItemPath(item.Document);
                if (!string.IsNullOrWhiteSpace(documentPath))
                {
                    displayedGroup.CheckedDocumentPaths.Add(documentPath);
                }
            }

            displayedGroup.AutoSelectAllAvailableDocuments = false;
        }

        private static string GetDocumentItemPath(DocumentEntry document)
        {
            return NormalizeDocumentPath(document?.OriginalPath);
        }

        /// <summary>
        /// Full paths let different spellings of the same file compare equal in the
        /// case-insensitive sets. Paths GetFullPath rejects fall back to the trimmed text, and
        /// blank input gives an empty string.
        /// </summary>
        private static string NormalizeDocumentPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return path.Trim();
            }
        }

        /// <summary>
        /// ItemCheck fires before the item's new state is applied, so CheckedItems would still show
        /// the old state. BeginInvoke defers the persist until after the change. Without a handle,
        /// the work runs immediately.
        /// </summary>
        private void DocumentList_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (this.IsHandleCreated)
            {
                BeginInvoke(new Action(() =>
                {
                    PersistDisplayedDocumentGroupSelection();
                    UpdateAllUseOcrAvailability();
                    UpdateDocumentSummary();
                }));
            }
            else
            {
                PersistDisplayedDocumentGroupSelection();
                UpdateAllUseOcrAvailability();
                UpdateDocumentSummary();
            }
        }

        /// <summary>
        /// A single group reads, e.g., "2 of 5 document(s) selected.", where 5 is the row count of
        /// the list. With several groups it names the active group and counts groups with at least
        /// one selected document. It ends by refreshing the nav buttons so Next follows the
        /// selection.
        /// </summary>
        private void UpdateDocumentSummary()
        {
            if (_documentSummaryLabel == null || _documentList == null)
            {
                return;
            }

            if (!_documentList.Enabled || _documentList.Items.Count == 0)
            {
                _documentSummaryLabel.Text = "No documents loaded.";
                return;
            }

            PersistDisplayedDocumentGroupSelection();

            var activeGroup = GetActiveDocumentGroup();
            var activeGroupSelectedCount = activeGroup == null ? 0 : GetSelectedDocumentsForGroup(activeGroup).Count;
            var configuredGroupCount = _documentGroups.Count(group => GetSelectedDocumentsForGroup(group).Count > 0);
            if (_documentGroups.Count <= 1)
            {
                _documentSummaryLabel.Text = activeGroupSelectedCount > 0
                    ? $"{activeGroupSelectedCount} of {_documentList.Items.Count} document(s) selected."
                    : "Select at least one document to continue.";
            }
            else
            {
                var activeGroupName = activeGroup?.Name ?? "Current group";
                _documentSummaryLabel.Text = activeGroupSelectedCount > 0
                    ? $"{activeGroupName}: {activeGroupSelectedCount} document(s) selected. {configuredGroupCount} of {_documentGroups.Count} group(s) are configured."
                    : $"{activeGroupName}: no documents selected yet. {configuredGroupCount} of {_documentGroups.Count} group(s) are configured.";
            }

            UpdateNavButtons();
        }

        /// <summary>
        /// Auto-select applies only while the group's explicit set is empty; otherwise only listed
        /// paths count. Results follow the document manager's order, and documents without a usable
        /// path are never returned.
        /// </summary>
        private List<DocumentEntry> GetSelectedDocumentsForGroup(DocSyncGroupDefinition group)
        {
            var selected = new List<DocumentEntry>();
            if (group == null)
            {
                return selected;
            }

            var selectedDocumentPaths = new HashSet<string>(group.CheckedDocumentPaths, StringComparer.OrdinalIgnoreCase);
            var useAllAvailableDocuments = group.AutoSelectAllAvailableDocuments && selectedDocumentPaths.Count == 0;
            for (var index = 0; index < _documentManager.Count; index++)
            {
                var document = _documentManager.GetDocument(index);
                var documentPath = GetDocumentItemPath(document);
                if (string.IsNullOrWhiteSpace(documentPath))
                {
                    continue;
                }

                if (useAllAvailableDocuments || selectedDocumentPaths.Contains(documentPath))
                {
                    selected.Add(document);
                }
            }

            return selected;
        }

        /// <summary>
        /// Persists first, then maps group id (case-insensitive) to its selected documents. Groups
        /// with nothing selected are left out, so an empty dictionary means no work.
        /// </summary>
        private Dictionary<string, List<DocumentEntry>> GetSelectedDocumentsByGroup()
        {
            PersistDisplayedDocumentGroupSelection();

            var documentsByGroup = new Dictionary<string, List<DocumentEntry>>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in _documentGroups)
            {
                var selectedDocuments = GetSelectedDocumentsForGroup(group);
                if (selectedDocuments.Count > 0)
                {
                    documentsByGroup[group.Id] = selectedDocuments;
                }
            }

            return documentsByGroup;
        }

        /// <summary>
        /// Unknown or blank ids show as "Group".
        /// </summary>
        private string GetDocumentGroupDisplayName(string groupId)
        {
            return GetDocumentGroupById(groupId)?.Name ?? "Group";
        }

        private void SampleRangeBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            // Suppressing the key press keeps Enter from being passed on to the text box after the
            // range is committed.
            e.SuppressKeyPress = true;
            e.Handled = true;
            CommitTypedSampleRange(silent: false);
        }

        /// <summary>
        /// A blank entry clears the sample state. Text that does not resolve to a range clears it
        /// with a hint, and shows a message box unless silent. A valid range is applied like a
        /// sheet selection.
        /// </summary>
        private void CommitTypedSampleRange(bool silent)
        {
            if (_sampleRangeBox == null)
            {
                return;
            }

            var typedText = _sampleRangeBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(typedText))
            {
                ResetSampleRangeState(false, "No data exists within the range selected for matching, please select data to proceed.");
                return;
            }

            var excelApp = Globals.ThisAddIn?.Application;
            var range = ResolveSampleRangeFromText(excelApp, typedText);

            if (range == null)
            {
                ResetSampleRangeState(false, "Enter a valid Excel range such as A3:A8 or select cells in the sheet.");
                if (!silent)
                {
                    MessageBox.Show("Enter a valid Excel range such as A3:A8.", "Doc Sync", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                return;
            }

            ApplySampleRange(excelApp, range, true);
        }

        private void RefreshSampleRangeFromSelection(bool silent = false)
        {
            RefreshSampleRangeFromSelection(null, silent);
        }

        /// <summary>
        /// An explicit range from the event wins. Otherwise Excel's current Selection is used,
        /// which becomes null when it is not a Range, such as a selected chart.
        /// </summary>
        private void RefreshSampleRangeFromSelection(Microsoft.Office.Interop.Excel.Range selection, bool silent)
        {
            var excelApp = Globals.ThisAddIn?.Application;

            try
            {
                var resolvedSelection = GetEffectiveSampleRange(excelApp, selection ?? excelApp?.Selection as Microsoft.Office.Interop.Excel.Range);
                ApplySampleRange(excelApp, resolvedSelection, true);
            }
            catch (Exception ex)
            {
                // Read errors show a warning only when not silent; the nav buttons are refreshed
                // either way so Next reflects the sample state.
                if (!silent)
                {
                    MessageBox.Show($"Could not read the current selection: {ex.Message}", "Doc Sync", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                UpdateNavButtons();
            }
        }
    }
}
