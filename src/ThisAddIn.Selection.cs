/*
 * Tracks which template control and field the user has selected in an Excel sheet, for the
 * workbook opened under a given job and report template. A single cell, or a merged range through
 * its first cell, is resolved from its defined name, optionally swapped for a tag through
 * names2Tags, then split on dots into a control ID and a field key. The TreePanelModel and
 * EditorModel then receive that control and field, and UpdateFieldValue refreshes the value. Any
 * other selection, or a failure while resolving, sets the control ID to "-1" and the field to
 * null.
 */
using System;

using Microsoft.Office.Interop.Excel;

using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;

using TalvaVex.Common;

namespace TalvaVex
{
    public sealed partial class ThisAddIn : IOfficePlugin
    {
        private void SelectionChangedEvent(Microsoft.Office.Interop.Excel.Range targetRange,
                                           String jobID,
                                           String reportTemplateID)
        {
            // The handler is a local function so that each early return still reaches logger.Stop
            // below.
            void HandleSelectionChange()
            {
                WorkbookData workbookData;

                try
                {
                    // The key joins the job ID and report template ID with a hyphen; if the lookup
                    // throws, the selection is ignored and the previous control and field stay as
                    // they were.
                    workbookData = _workbookData[jobID + "-" + reportTemplateID];
                }
                catch
                {
                    return;
                }

                if (targetRange.Cells.Count == 1)
                {
                    try
                    {
                        // Reset first so that an early return on a short name leaves no control
                        // or field from the previous selection selected.
                        workbookData.TreePanelModel.CurControlId = "-1";
                        workbookData.EditorModel.CurField = null;

                        // If reading the cell's name throws, the catch below clears the selection
                        // state.
                        String targetAddress = targetRange.Name.NameLocal;

                        String targetAddressReplacedByTag;

                        if (workbookData.names2Tags.TryGetValue(targetAddress, out targetAddressReplacedByTag))
                        {
                            targetAddress = targetAddressReplacedByTag;
                        }

                        // For example, "a.12.Amount.x.Orders" gives controlID "12" and field key
                        // "AmountOrders"; the first and fourth parts are not used.
                        String[] targetAddressSplitted = targetAddress.Split('.');

                        if (targetAddressSplitted.Length < 5)
                        {
                            return;
                        }

                        String controlID = targetAddressSplitted[1];
                        String fieldName = targetAddressSplitted[2];
                        String tableName = targetAddressSplitted[4];

                        workbookData.TreePanelModel.CurControlId = controlID;
                        workbookData.EditorModel.CurField = FieldFactory.GetField(fieldName + tableName, workbookData.JobId);

                        // This runs only after the name has resolved to a control and a field.
                        UpdateFieldValue(false, jobID);
                    }
                    catch
                    {
                        workbookData.TreePanelModel.CurControlId = "-1";
                        workbookData.EditorModel.CurField = null;
                    }

                    return;
                }

                // MergeCells comes back as DBNull when the range mixes merged and unmerged cells,
                // so the type is checked before the value is used as a bool.
                if (targetRange.Cells.MergeCells.GetType().Name != "DBNull" &&
                    targetRange.Cells.MergeCells)
                {
                    // This is cleared before the try, as in the single-cell branch, so a short or
                    // missing name leaves nothing selected.
                    workbookData.TreePanelModel.CurControlId = "-1";
                    workbookData.EditorModel.CurField = null;

                    try
                    {
                        // The merged area is identified by the name of its first cell, and parsing
                        // then matches the single-cell branch.
                        String targetAddress = targetRange.Cells[1].Name.NameLocal;

                        String targetAddressReplacedByTag;

                        if (workbookData.names2Tags.TryGetValue(targetAddress, out targetAddressReplacedByTag))
                        {
                            targetAddress = targetAddressReplacedByTag;
                        }

                        String[] targetAddressSplitted = targetAddress.Split('.');

                        if (targetAddressSplitted.Length < 5)
                        {
                            return;
                        }

                        String controlID = targetAddressSplitted[1];
                        String fieldName = targetAddressSplitted[2];
                        String tableName = targetAddressSplitted[4];

                        workbookData.TreePanelModel.CurControlId = controlID;
                        workbookData.EditorModel.CurField = FieldFactory.GetField(fieldName + tableName, workbookData.JobId);

                        UpdateFieldValue(false, jobID);
                    }
                    catch
                    {
                        workbookData.TreePanelModel.CurControlId = "-1";
                        workbookData.EditorModel.CurField = null;
                    }

                    return;
                }

                // Any other multi-cell selection clears the current control and field.
                workbookData.TreePanelModel.CurControlId = "-1";
                workbookData.EditorModel.CurField = null;
            }

            // This times the whole handler for debugging.
            DebugTimer logger = new DebugTimer("Cell selection chage");

            HandleSelectionChange();

            logger.Stop();
        }
    }
}
