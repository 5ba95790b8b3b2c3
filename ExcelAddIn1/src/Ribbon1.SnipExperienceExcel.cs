/*
 * Wires the ribbon's snip buttons and every ribbon and external-window tooltip. Each snip handler
 * hands its toggle, its label and a lambda to HandleSnipToggle. The lambda switches the viewer
 * into a snip mode with a key, a colour and an endpoint from BuildEndpoint. BuildEndpoint appends
 * a force-OCR query whenever the Auto mode flag (_processImagesForSnips) is off.
 * ApplyRibbonToolTips pushes localized screen tips and super tips onto the ribbon controls, then
 * calls RefreshExternalSnipToolTips. That method mirrors the snip texts onto the external viewer's
 * WinForms buttons through GetSnipSuperTip, so both sets of tips stay aligned.
 */
using Cyotek.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using Tools = Microsoft.Office.Tools;
using MessageBox = System.Windows.Forms.MessageBox;

namespace ExcelAddIn1
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Handle snip text button click
        /// </summary>
        private void snipText_Click(object sender, RibbonControlEventArgs e)
        {
            // The mode lambda is passed in rather than run here, so HandleSnipToggle decides,
            // together with the snipText toggle and LabelTextCut, whether the viewer's
            // EnableSnipMode is reached at all. The endpoint is "/ocr", with the force-OCR query
            // added when Auto mode is off.
            HandleSnipToggle(snipText, viewer =>
                viewer.EnableSnipMode(
                    SnipTextKey,
                    BuildEndpoint("/ocr", _processImagesForSnips),
                    SnipColors.Text,
                    true,
                    false,
                    true), LabelTextCut);
        }

        private void snipTable_Click(object sender, RibbonControlEventArgs e)
        {
            // Same shape as the text snip, but it targets "/detect_table" and the table key and
            // colour. With Images Only selected, the endpoint becomes "/detect_table?" plus
            // ForceOcrQuery.
            HandleSnipToggle(snipTable, viewer =>
                viewer.EnableSnipMode(
                    SnipTableKey,
                    BuildEndpoint("/detect_table", _processImagesForSnips),
                    SnipColors.Table,
                    true,
                    false,
                    true), LabelTableCut);
        }

        private void errorSnip_Click(object sender, RibbonControlEventArgs e)
        {
            // BuildEndpoint gets a hard-coded true here, so error snips always call plain "/ocr"
            // and ignore the Auto / Images Only setting.
            HandleSnipToggle(errorSnip, viewer =>
                viewer.EnableSnipMode(
                    SnipErrorKey,
                    BuildEndpoint("/ocr", true),
                    SnipColors.Error,
                    true,
                    false,
                    true), LabelErrorCut);
        }

        private void tickSnip_Click(object sender, RibbonControlEventArgs e)
        {
            // Like the error snip, tick snips pass true to BuildEndpoint, so the force-OCR query
            // is never appended whatever the processing mode is.
            HandleSnipToggle(tickSnip, viewer =>
                viewer.EnableSnipMode(
                    SnipTickKey,
                    BuildEndpoint("/ocr", true),
                    SnipColors.Tick,
                    true,
                    false,
                    true), LabelTickCut);
        }

        private void sumSnip_Click(object sender, RibbonControlEventArgs e)
        {
            // Identical to the text snip except for the fifth EnableSnipMode argument, which is
            // true only for the sum mode among these handlers.
            HandleSnipToggle(sumSnip, viewer =>
                viewer.EnableSnipMode(
                    SnipSumKey,
                    BuildEndpoint("/ocr", _processImagesForSnips),
                    SnipColors.Sum,
                    true,
                    true,
                    true), LabelSumCut);
        }

        /// <summary>
        /// Returns the endpoint unchanged in Auto mode. Otherwise it appends ForceOcrQuery as an
        /// extra query parameter. For example, ("/ocr", false) gives "/ocr?" + ForceOcrQuery, and
        /// ("/ocr", true) gives "/ocr".
        /// </summary>
        private string BuildEndpoint(string baseEndpoint, bool autoModeEnabled)
        {
            if (autoModeEnabled)
            {
                return baseEndpoint;
            }

            // Picks "&" if the base already has a query string, so a base like "/ocr?x=1" becomes
            // "/ocr?x=1&" + ForceOcrQuery rather than containing a second "?".
            string separator = baseEndpoint.Contains("?") ? "&" : "?";
            return baseEndpoint + separator + ForceOcrQuery;
        }

        private string GetProcessImagesModeLabel()
        {
            // The label depends on the flag's value at call time, so it must be recomputed after
            // the mode is toggled.
            return _processImagesForSnips ? LabelAutoMode : LabelImagesOnlyMode;
        }

        private string GetProcessImagesModeToolTip()
        {
            // Each T call receives the same message in English, German and Dutch. The pair chosen
            // here follows _processImagesForSnips, matching the label from
            // GetProcessImagesModeLabel.
            return _processImagesForSnips
                ? T(
                    "Auto uses embedded PDF text when available and falls back to image reading when needed.",
                    "Auto nutzt eingebetteten PDF-Text, wenn verfuegbar, und greift bei Bedarf auf Bilderkennung zurueck.",
                    "Auto gebruikt ingesloten PDF-tekst wanneer beschikbaar en valt terug op beeldherkenning indien nodig.")
                : T(
                    "Images Only always reads the snip from the image instead of using embedded PDF text.",
                    "Nur Bilder liest den Schnitt immer aus dem Bild, statt eingebetteten PDF-Text zu verwenden.",
                    "Alleen afbeeldingen leest de snede altijd uit het beeld in plaats van ingesloten PDF-tekst.");
        }

        private static string GetDocSyncToolTip()
        {
            return T(
                "Doc Sync helps you match Excel cells to the right values in your document so you can review and confirm them faster.",
                "Dok.-Sync ordnet Excel-Zellen den passenden Werten in Ihren Dokumenten zu, damit Sie schneller pruefen und bestaetigen koennen.",
                "Doc-sync koppelt Excel-cellen aan de juiste waarden in uw documenten, zodat u sneller kunt controleren en bevestigen.");
        }

        private static string GetMultiDocExtractToolTip()
        {
            return T(
                "Multi-Doc Extract collects matching data from multiple documents in one go. Draw reusable regions and run batch extraction when layouts repeat across files.",
                "Multi-Dok.-Export sammelt passende Daten aus mehreren Dokumenten auf einmal. Zeichnen Sie wiederverwendbare Bereiche und starten Sie die Stapelextraktion bei wiederkehrenden Layouts.",
                "Multi-doc extractie verzamelt overeenkomende gegevens uit meerdere documenten in een keer. Teken herbruikbare gebieden en start batch-extractie bij herhalende layouts.");
        }

        /// <summary>
        /// Sets both tips on one ribbon control. A null control is ignored, and any exception from
        /// the ribbon object is swallowed so that one failing control does not stop the remaining
        /// tips from being applied.
        /// </summary>
        private static void ApplyRibbonTip(RibbonControl control, string screenTip, string superTip)
        {
            if (control == null)
            {
                return;
            }

            try
            {
                // ScreenTip and SuperTip are declared separately on each ribbon control type, so
                // the control is matched by type. A control of any other type passes through the
                // switch unchanged.
                switch (control)
                {
                    case RibbonButton button:
                        button.ScreenTip = screenTip;
                        button.SuperTip = superTip;
                        break;
                    case RibbonToggleButton toggle:
                        toggle.ScreenTip = screenTip;
                        toggle.SuperTip = superTip;
                        break;
                    case RibbonSplitButton split:
                        split.ScreenTip = screenTip;
                        split.SuperTip = superTip;
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies a label-as-screen-tip and a localized super tip to every ribbon control in turn.
        /// The texts for snip buttons must stay identical to those in GetSnipSuperTip so the ribbon
        /// and the external toolbar show the same help.
        /// </summary>
        private void ApplyRibbonToolTips()
        {
            ApplyRibbonTip(
                import,
                LabelImport,
                T(
                    "Open PDFs, images, or Word documents in the Image Viewer for this workbook.",
                    "PDFs, Bilder oder Word-Dokumente im Image Viewer fuer diese Arbeitsmappe oeffnen.",
                    "Open PDF's, afbeeldingen of Word-documenten in de Image Viewer voor dit werkmap."));

            ApplyRibbonTip(
                toggleViewer,
                LabelToggleViewer,
                T(
                    "Show or hide the CysaFen task pane viewer for the active Excel window.",
                    "CysaFen-Aufgabenbereich fuer das aktive Excel-Fenster ein- oder ausblenden.",
                    "CysaFen-taakvenster voor het actieve Excel-venster tonen of verbergen."));

            ApplyRibbonTip(
                snipText,
                LabelTextCut,
                T(
                    "Draw a rectangle to capture narrative text into the active Excel cell, with a linked highlight on the document.",
                    "Rechteck ziehen, um Fliesstext in die aktive Excel-Zelle zu uebernehmen, mit verknuepftem Highlight im Dokument.",
                    "Teken een rechthoek om lopende tekst in de actieve Excel-cel te plaatsen, met een gekoppelde markering op het document."));

            ApplyRibbonTip(
                snipTable,
                LabelTableCut,
                T(
                    "Capture structured tables with headers, rows, and totals into Excel.",
                    "Strukturierte Tabellen mit Kopfzeilen, Zeilen und Summen in Excel erfassen.",
                    "Gestructureerde tabellen met koppen, rijen en totalen naar Excel halen."));

            ApplyRibbonTip(
                errorSnip,
                LabelErrorCut,
                T(
                    "Flag exceptions with a red marker linked to the worksheet for review.",
                    "Ausnahmen mit rotem Marker markieren, der mit dem Arbeitsblatt verknuepft ist.",
                    "Uitzonderingen markeren met een rode markering gekoppeld aan het werkblad."));

            ApplyRibbonTip(
                tickSnip,
                LabelTickCut,
                T(
                    "Mark validated or confirmed items with a check marker linked to Excel.",
                    "Bestaetigte oder gepruefte Positionen mit Pruef-Marker verknuepfen.",
                    "Gevalideerde of bevestigde items markeren met een vinkje gekoppeld aan Excel."));

            ApplyRibbonTip(
                sumSnip,
                LabelSumCut,
                T(
                    "Capture totals for corroboration; numeric regions can be summed into the active cell.",
                    "Summen zur Plausibilisierung erfassen; numerische Bereiche koennen in die aktive Zelle summiert werden.",
                    "Totalen vastleggen ter onderbouwing; numerieke gebieden kunnen naar de actieve cel worden gesommeerd."));

            ApplyRibbonTip(
                omitSnip,
                LabelOmitCut,
                T(
                    "Document deliberate exclusions by removing cuts from pages in the viewer.",
                    "Bewusste Ausnahmen dokumentieren, indem Schnitte auf Seiten im Viewer entfernt werden.",
                    "Bewuste uitsluitingen vastleggen door snedes van pagina's in de viewer te verwijderen."));

            ApplyRibbonTip(
                undoCysaFen,
                LabelUndoCysaFen,
                T(
                    "Restore previous cell contents for a text, sum, or marker snip; undo the latest table snip. This may clear Excel's Undo history.",
                    "Vorherigen Zellinhalt bei Text-, Summen- oder Markierungsschnitt wiederherstellen; letzten Tabellenschnitt rückgängig machen. Dies kann den Excel-Rückgängig-Verlauf löschen.",
                    "Vorige celinhoud herstellen bij tekst-, som- of markeringssnede; laatste tabelsnede ongedaan maken. Dit kan de Excel-geschiedenis voor Ongedaan maken wissen."));

            ApplyRibbonTip(
                redoCysaFen,
                LabelRedoCysaFen,
                T(
                    "Reapply the most recently undone CysaFen snip. This may clear Excel's Undo history.",
                    "Den zuletzt rückgängig gemachten CysaFen-Schnitt erneut anwenden. Dies kann den Excel-Rückgängig-Verlauf löschen.",
                    "De laatst ongedaan gemaakte CysaFen-snede opnieuw toepassen. Dit kan de Excel-geschiedenis voor Ongedaan maken wissen."));

            ApplyRibbonTip(
                addNote,
                LabelNoteCut,
                T(
                    "Attach reviewer notes to a region on the document, linked to your worksheet.",
                    "Pruefernotizen an einen Bereich im Dokument anheften, verknuepft mit dem Arbeitsblatt.",
                    "Reviewer-notities aan een gebied op het document koppelen, gekoppeld aan uw werkblad."));

            ApplyRibbonTip(
                redactSnip,
                LabelRedactCut,
                T(
                    "Black out sensitive regions on the document before export or sharing.",
                    "Sensible Bereiche im Dokument vor Export oder Weitergabe schwaerzen.",
                    "Gevoelige gebieden op het document zwart maken vóór export of delen."));

            ApplyRibbonTip(
                removeSplit,
                LabelRemove,
                T(
                    "Remove loaded documents from the viewer or delete pages that no longer need review.",
                    "Geladene Dokumente aus dem Viewer entfernen oder Seiten loeschen, die nicht meer benoetigt werden.",
                    "Geladen documenten uit de viewer verwijderen of pagina's verwijderen die niet meer nodig zijn."));

            ApplyRibbonTip(
                removeChoose,
                LabelRemoveChoose,
                T(
                    "Pick one or more loaded documents to remove from the Image Viewer.",
                    "Ein oder mehrere geladene Dokumente zum Entfernen aus dem Image Viewer waehlen.",
                    "Een of meer geladen documenten kiezen om uit de Image Viewer te verwijderen."));

            ApplyRibbonTip(
                removeNoSnips,
                LabelRemoveNoSnips,
                T(
                    "Delete pages in the active document that have no cuts on them.",
                    "Seiten im aktiven Dokument loeschen, auf denen keine Schnitte liegen.",
                    "Pagina's in het actieve document verwijderen zonder snedes."));

            ApplyRibbonTip(
                removeNoExceptionSnips,
                LabelRemoveNoExceptionSnips,
                T(
                    "Delete pages in the active document that have no error cuts.",
                    "Seiten im aktiven Dokument loeschen, auf denen keine Fehler-Schnitte liegen.",
                    "Pagina's in het actieve document verwijderen zonder fout-snedes."));

            // Doc Sync and Multi-Doc Extract take their super tips from the shared helper methods
            // instead of inline T calls.
            ApplyRibbonTip(
                docSync,
                LabelDocSync,
                GetDocSyncToolTip());

            ApplyRibbonTip(
                findSums,
                LabelFindSums,
                T(
                    "Search the active document for numeric combinations that sum to a target value and write matches to Excel.",
                    "Im aktiven Dokument nach Zahlenkombinationen suchen, die eine Zielsumme ergeben, und Treffer nach Excel schreiben.",
                    "Zoek in het actieve document naar getalcombinaties die een doelsom vormen en schrijf treffers naar Excel."));

            ApplyRibbonTip(
                multiDocExtract,
                LabelMultiDocExtract,
                GetMultiDocExtractToolTip());

            ApplyRibbonTip(
                workProgramButton,
                LabelWorkProgram,
                T(
                    "Run Autopilot task by task: the agent prepares evidence-backed results, you review exceptions and sign off.",
                    "Fuehren Sie Autopilot Aufgabe fuer Aufgabe aus: der Assistent bereitet belegte Ergebnisse vor, Sie pruefen Abweichungen und geben frei.",
                    "Voer Autopilot taak voor taak uit: de agent bereidt onderbouwde resultaten voor, u beoordeelt afwijkingen en tekent af."));

            ApplyRibbonTip(
                excelAgentButton,
                LabelExcelAgent,
                T(
                    "Use a chat-style agent to inspect Excel, search the loaded documents, and prepare writes and snips for approval.",
                    "Chat-Assistent nutzen, um Excel zu pruefen, geladene Dokumente zu durchsuchen und Schreib-/Snip-Vorschlaege zur Freigabe vorzubereiten.",
                    "Gebruik een chat-agent om Excel te inspecteren, geladen documenten te doorzoeken en schrijf-/snip-voorstellen ter goedkeuring voor te bereiden."));

            ApplyRibbonTip(
                evidenceReviewButton,
                LabelEvidenceReview,
                T(
                    "Review snips across the workbook, jump to Excel and PDF evidence, and mark items reviewed.",
                    "Schnitte in der Arbeitsmappe pruefen, zu Excel- und PDF-Evidenz springen und Positionen als geprueft markieren.",
                    "Snedes in de werkmap beoordelen, naar Excel- en PDF-bewijs springen en items als beoordeeld markeren."));

            ApplyRibbonTip(
                exportSplit,
                LabelExport,
                T(
                    "Export documents or pages as images with your cuts rendered—text, tables, ticks, notes, redactions, and other marks appear as in the viewer.",
                    "Dokumente oder Seiten als Bilder exportieren, inklusive Schnitte—Text, Tabellen, Haken, Notizen, Schwaerzungen und andere Markierungen wie im Viewer.",
                    "Exporteer documenten of pagina's als afbeeldingen met uw snedes—tekst, tabellen, vinkjes, notities en redacties zoals in de viewer."));

            ApplyRibbonTip(
                learnButton,
                LabelLearn,
                T(
                    "Open the in-app guide for workflows, snipping tools, Doc Sync, and review tips.",
                    "In-App-Hilfe zu Ablaeufen, Cut-Werkzeugen, Dok.-Sync und Review-Tipps oeffnen.",
                    "Open de in-app gids voor workflows, snedes, doc-sync en review-tips."));

            ApplyRibbonTip(
                extViewer,
                ExtViewerLabel,
                T(
                    "Open the Image Viewer in a separate window—ideal for dual-monitor review.",
                    "Image Viewer in einem separaten Fenster oeffnen—ideal fuer Review mit zwei Monitoren.",
                    "Open de Image Viewer in een apart venster—ideaal voor review op twee schermen."));

            // Both the label and the tip are read from the current processing mode, so this call
            // only reflects the mode at the moment ApplyRibbonToolTips runs.
            ApplyRibbonTip(
                processImagesRibbon,
                GetProcessImagesModeLabel(),
                GetProcessImagesModeToolTip());

            ApplyRibbonTip(
                settingsButton,
                LabelSettings,
                T(
                    "Configure snip colors, zoom behavior, OCR preferences, UI language, and overwrite prompts.",
                    "Schnittfarben, Zoom, OCR-Einstellungen, UI-Sprache und Ueberschreib-Hinweise konfigurieren.",
                    "Configureer snedekleuren, zoom, OCR-voorkeuren, UI-taal en overschrijf-prompts."));

            // The license button's screen tip and super tip switch between manage and activate
            // wording from _isLicensed. A later license change needs another ApplyRibbonToolTips
            // call to show it.
            string licenseLabel = _isLicensed ? LabelLicenseManage : LabelLicenseActivate;
            string licenseTip = _isLicensed
                ? T(
                    "View or replace your active CysaFen license key.",
                    "Aktiven CysaFen-Lizenzschluessel anzeigen oder ersetzen.",
                    "Actieve CysaFen-licentiesleutel bekijken of vervangen.")
                : T(
                    "Enter or validate your CysaFen license key to unlock features.",
                    "CysaFen-Lizenzschluessel eingeben oder pruefen, um Funktionen freizuschalten.",
                    "Voer uw CysaFen-licentiesleutel in of valideer deze om functies te ontgrendelen.");
            ApplyRibbonTip(licenseButton, licenseLabel, licenseTip);

            // Runs last so the external window's tooltips are refreshed alongside the ribbon tips.
            RefreshExternalSnipToolTips();
        }

        /// <summary>
        /// Maps a snip key to the same localized super tip the ribbon uses for that snip, including
        /// omit, note and redact keys that have no handler in this file.
        /// </summary>
        private static string GetSnipSuperTip(string snipKey)
        {
            switch (snipKey)
            {
                case SnipTextKey:
                    return T(
                        "Draw a rectangle to capture narrative text into the active Excel cell, with a linked highlight on the document.",
                        "Rechteck ziehen, um Fliesstext in die aktive Excel-Zelle zu uebernehmen, mit verknuepftem Highlight im Dokument.",
                        "Teken een rechthoek om lopende tekst in de actieve Excel-cel te plaatsen, met een gekoppelde markering op het document.");
                case SnipTableKey:
                    return T(
                        "Capture structured tables with headers, rows, and totals into Excel.",
                        "Strukturierte Tabellen mit Kopfzeilen, Zeilen und Summen in Excel erfassen.",
                        "Gestructureerde tabellen met koppen, rijen en totalen naar Excel halen.");
                case SnipErrorKey:
                    return T(
                        "Flag exceptions with a red marker linked to the worksheet for review.",
                        "Ausnahmen mit rotem Marker markieren, der mit dem Arbeitsblatt verknuepft ist.",
                        "Uitzonderingen markeren met een rode markering gekoppeld aan het werkblad.");
                case SnipTickKey:
                    return T(
                        "Mark validated or confirmed items with a check marker linked to Excel.",
                        "Bestaetigte oder gepruefte Positionen mit Pruef-Marker verknuepfen.",
                        "Gevalideerde of bevestigde items markeren met een vinkje gekoppeld aan Excel.");
                case SnipSumKey:
                    return T(
                        "Capture totals for corroboration; numeric regions can be summed into the active cell.",
                        "Summen zur Plausibilisierung erfassen; numerische Bereiche koennen in die aktive Zelle summiert werden.",
                        "Totalen vastleggen ter onderbouwing; numerieke gebieden kunnen naar de actieve cel worden gesommeerd.");
                case SnipOmitKey:
                    return T(
                        "Document deliberate exclusions by removing cuts from pages in the viewer.",
                        "Bewusste Ausnahmen dokumentieren, indem Schnitte auf Seiten im Viewer entfernt werden.",
                        "Bewuste uitsluitingen vastleggen door snedes van pagina's in de viewer te verwijderen.");
                case SnipNoteKey:
                    return T(
                        "Attach reviewer notes to a region on the document, linked to your worksheet.",
                        "Pruefernotizen an einen Bereich im Dokument anheften, verknuepft mit dem Arbeitsblatt.",
                        "Reviewer-notities aan een gebied op het document koppelen, gekoppeld aan uw werkblad.");
                case SnipRedactKey:
                    return T(
                        "Black out sensitive regions on the document before export or sharing.",
                        "Sensible Bereiche im Dokument vor Export oder Weitergabe schwaerzen.",
                        "Gevoelige gebieden op het document zwart maken vóór export of delen.");
                default:
                    // An unknown key yields an empty string, which RefreshExternalSnipToolTips
                    // treats as "leave this button's tooltip alone".
                    return string.Empty;
            }
        }

        /// <summary>
        /// Reapplies localized tooltips to the external window's snip buttons, processing-mode
        /// label and cancel button. It returns at once when the external ToolTip component has not
        /// been created.
        /// </summary>
        private void RefreshExternalSnipToolTips()
        {
            if (_externalSnipToolTip == null)
            {
                return;
            }

            foreach (KeyValuePair<string, Button> entry in _externalSnipButtons)
            {
                // Null or disposed buttons stay in the dictionary but are skipped, because setting
                // a tooltip on a disposed control would throw.
                if (entry.Value != null && !entry.Value.IsDisposed)
                {
                    string superTip = GetSnipSuperTip(entry.Key);
                    // Buttons whose key has no text keep whatever tooltip they already had.
                    if (!string.IsNullOrEmpty(superTip))
                    {
                        _externalSnipToolTip.SetToolTip(entry.Value, superTip);
                    }
                }
            }

            if (_externalProcessImagesLabel != null && !_externalProcessImagesLabel.IsDisposed)
            {
                // Uses the same mode-dependent text as the ribbon's processing-mode control, so it
                // must be refreshed after the mode changes.
                _externalSnipToolTip.SetToolTip(_externalProcessImagesLabel, GetProcessImagesModeToolTip());
            }

            if (_externalCancelSnipButton != null && !_externalCancelSnipButton.IsDisposed)
            {
                // The cancel button is skipped when absent or disposed, just like the snip
                // buttons.
                _externalSnipToolTip.SetToolTip(
                    _externalCancelSnipButton,
                    T(
                        "Stop the active snip mode and cancel any in-progress capture.",
                        "Aktiven Schnittmodus beenden und laufende Erfassung abbrechen.",
                        "Stop de actieve snedemodus en annuleer een lopende vastlegging."));
            }
        }
    }
}
