/*
 * When a workbook opens, reads its custom document properties and, if the workbook names both a
 * job and a report template and the stored credentials are valid, sets the add-in up for that job.
 * It resets background update state, tags sheets that have no code name, joins a client group for
 * the job, matches the valuer and job ribbon dropdowns, builds the tree panel model and registers
 * per-workbook data under a job-template key. It then walks the workbook's names, recording each
 * seven-part AF name's value, range and formula status and running conflict checks on them. Fields
 * the user accepts in the conflict window are written back through SetCellValue. Photos and
 * documents load on a background task that is awaited before hidden sheets are hidden again.
 */
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Win32;
using TalvaVex.Common;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Helpers;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.Synchronization;
using ElbeZo_Office_Plugin_Library.UI;
using ElbeZo_Office_Plugin_Library.UI.CredentialWindow;
using ElbeZo_Office_Plugin_Library.UI.TreePanel;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;
using static TalvaVex.Common.RenderDataSetLoaderMin;
using Application = Microsoft.Office.Interop.Excel.Application;
using DocumentProperty = Microsoft.Office.Core.DocumentProperty;
using Name = Microsoft.Office.Interop.Excel.Name;
using Range = Microsoft.Office.Interop.Excel.Range;
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Cache;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Timers;
using System.Threading.Tasks;
using System.Windows.Forms;
using ProtectedViewWindow = Microsoft.Office.Interop.Excel.ProtectedViewWindow;
using Task = System.Threading.Tasks.Task;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Runtime.InteropServices.ComTypes;
using Trace = System.Diagnostics.Trace;

namespace TalvaVex
{
	public sealed partial class ThisAddIn : AddInBase, IOfficePlugin
	{
		/// <summary>
		/// async void, so callers cannot await it. The outer try catches failures before and after
		/// the await. getJobs is passed through unchanged to IsValidValuerNJob and
		/// LoadRenderFileVariables.
		/// </summary>
		private async void RunOpenDocument(Workbook workbook, bool getJobs = false)
		{
			VPLogger.Info("RunOpenDocument");
			bool RaiseEvents = false;
			try
			{
				// Only the exact string "true" opts the workbook out. A missing property or any
				// other value lets processing go on.
				bool ignoreToolbar = DocumentHelper.ReadDocumentProperty(workbook, "IgnoreVPToolbar") == "true";
				if (!ignoreToolbar)
				{
					int reportTemplateID = 0;
					int jobID = 0;
					int scenarioId = 0;
					bool isToolBarRender = false;
					// ReportTemplateID and TemplateID fill the same variable, so if both exist the
					// one enumerated later wins. int.Parse and bool.Parse throw on malformed
					// values, which ends the whole method in the outer catch.
					foreach (DocumentProperty p in workbook.CustomDocumentProperties)
					{
						switch (p.Name)
						{
							case "ReportTemplateID":
							case "TemplateID":
								reportTemplateID = int.Parse(p.Value);
								break;
							case "JobID":
								jobID = int.Parse(p.Value);
								break;
							case "ScenarioID":
								scenarioId = int.Parse(p.Value);
								break;
							case "IsToolBarRender":
								isToolBarRender = bool.Parse(p.Value);
								break;
						}
					}
					// A zero in either id means the workbook is not a job report, and nothing
					// further runs.
					if (jobID != 0 && reportTemplateID != 0)
					{
						MainRibbon ribbon = Globals.Ribbons.MainRibbon;

						BackgroundUpdate.ResumeUpdates();
						BackgroundUpdate.ClearCaptureFields();
						if (CredentialModel.ValidCredentials())
						{
							try
							{
								// StatusBar should not display 'Ready'
								Application.StatusBar = "";
							}
							catch
							{ }
							Task initTask = null;

							// hasFieldTableLabels and langInfos are fields shared with the rest of
							// the class, so they are refreshed on every qualifying open.
							hasFieldTableLabels = SqlCeHelper.HasTable(@"fieldlabels");
							if (hasFieldTableLabels == true)
								langInfos = Essential.GetLanguageInfos(System.Globalization.CultureInfo.DefaultThreadCurrentUICulture);

							// Both flags are reset on every open, so values saved in an earlier
							// session do not carry over.
							DocumentHelper.SetProperties(workbook, "IsReOpenDoc", "false");
							DocumentHelper.SetProperties(workbook, "IsDocSavedToUploadDocuments", "false");
							// Exits before any sheet is tagged or any group is joined; the status
							// bar write below has its own fallback message if it throws.
							if (Application.ActiveProtectedViewWindow != null)
							{
								MessageBox.Show("ElbeZo Office " + ElbeZo_Office_Plugin_Library.Properties.Resources.TextCannotBeUsedFromProtectedModeDownload);
								return;
							}
							try
							{
								Application.StatusBar = ElbeZo_Office_Plugin_Library.Properties.Resources.TextReadingDocumentProperties;
							}
							catch
							{
								MessageBox.Show("ElbeZo Office " + ElbeZo_Office_Plugin_Library.Properties.Resources.TextCannotBeUsedFromProtectedModeOpened);
							}

							List<Worksheet> hiddenSheets = new List<Worksheet>();


							// Only sheets with an empty CodeName get a wID custom property holding
							// the sheet name. Hidden ones among them are remembered so they can be
							// hidden again at the end; a duplicate Add throws and is ignored.
							foreach (Worksheet wSheet in workbook.Worksheets)
							{
								if (wSheet.CodeName.Length == 0)
								{
									if (wSheet.Visible == XlSheetVisibility.xlSheetHidden)
										hiddenSheets.Add(wSheet); // re-hide sheets
									try
									{
										// assign code names
										wSheet.CustomProperties.Add("wID", wSheet.Name);
									}
									catch
									{
										// already defined
									}
								}
							}
							_client.JoinGroup(jobID.ToString());
							// A window caption containing getSecureFile.asp triggers a full
							// LoadAll before the initial job id is set.
							if (workbook.Application.ActiveWindow.Caption.Contains(@"getSecureFile.asp"))
							{
								ribbon.shared.LoadAll();
							}

							ribbon.shared.InitialJobId = jobID;
							Application.StatusBar = ElbeZo_Office_Plugin_Library.Properties.Resources.TextGettingValuerIDForJob;

							string valuerID = DataSetHelper.GetValuerID(jobID);
							Application.StatusBar = ElbeZo_Office_Plugin_Library.Properties.Resources.TextSettingMainRibbonControls;
							// Setup valuer and jobs drop downs based on the document
							if (!string.IsNullOrEmpty(valuerID))
							{

								// idx mirrors the enumeration position, because Items is walked
								// with foreach. The first item whose Tag equals the valuer id is
								// selected and that valuer's jobs are loaded. With no match, the
								// selection stays as it was.
								int idx = 0;
								foreach (RibbonDropDownItem ddItem in ribbon.cboValuers.Items)
								{
									if (ddItem.Tag.ToString() == valuerID)
									{
										ribbon.cboValuers.SelectedItemIndex = idx;
										ribbon.shared.LoadJobs(valuerID, 0);
										break;
									}
									idx++;
								}
							}
							// Runs after the valuer's jobs may have been reloaded, so the job is
							// looked up in the current list; with no matching Tag, nothing is
							// selected.
							int sidx = 0;
							foreach (RibbonDropDownItem ddItem in ribbon.cboJobs.Items)
							{
								if (ddItem.Tag.ToString() == jobID.ToString())
								{
									ribbon.cboJobs.SelectedItemIndex = sidx;
									break;
								}
								sidx++;
							}

							TreeBuilder builder = null;
							WorkbookData workbookData = null;

							// If this check fails, builder and workbookData stay null, so the
							// named-range and conflict pass below is skipped entirely.
							if (IsValidValuerNJob(jobID, reportTemplateID, scenarioId, valuerID, isToolBarRender, getJobs))
							{
								// ----------------------
								// Loop on all Named Ranges 
								//--------------------
								DataTable dt = new DataTable(@"DocMergeFieldsDataTable");
								// dt is filled from named ranges only when offline, and is then
								// handed to LoadRenderFileVariables either way.
								dt.Columns.Add("Id", typeof(int));
								dt.Columns.Add("FieldID", typeof(int));
								dt.Columns.Add("RangeName", typeof(string));
								dt.Columns.Add("RangeValue", typeof(string));
								dt.Columns.Add("SheetName", typeof(string));
								dt.Columns.Add("CellLocation", typeof(string));
								dt.Columns.Add("ExactCell", typeof(string));
								FieldFactory.ClearJob(jobID.ToString()); //no preload
								// Photo and document loading runs on a thread-pool task,
								// concurrently with tree building, and is awaited near the end.
								initTask = Task.Run(() =>
								{
									PhotoAndDocumentLoader.LoadPhotos(jobID.ToString());
									PhotoAndDocumentLoader.LoadDocuments(jobID.ToString());
								});
								builder = new TreeBuilder(jobID.ToString());
								int dataEntryTemplateId = LookupHelper.GetDataEntryTemplateID(jobID.ToString());
								TreePanelViewModel treePanelViewModel = builder.BuildTree(dataEntryTemplateId);
								// Reuses WorkbookData already held for the same job and template.
								// Otherwise a new one is created, and chunks and charts are
								// collected only when alpha features are enabled.
								IEnumerable<WorkbookData> docs = _workbookData.Values.Where(a =>
									a.JobId == jobID.ToString() && a.TemplateId == reportTemplateID.ToString());
								if (docs != null && docs.Count() > 0)
								{
									workbookData = docs.First();
								}
								if (workbookData == null)
								{
									workbookData = new WorkbookData(workbook, jobID.ToString(), reportTemplateID.ToString());
									if (Settings.IsEnableAlphaFeatures)
									{
										workbookData.CollectChuncksNCharts();
									}
								}

								workbookData.TreePanelViewModel = treePanelViewModel;
								workbookData.TreePanelModel = new TreePanelModelExcel(jobID.ToString());
								if (workbookData.TreePanelViewModel != null) workbookData.TreePanelViewModel.TreePanelModel = workbookData.TreePanelModel;
								// Key format, for example job 42 with template 7 gives "42-7". An
								// existing entry is overwritten.
								_workbookData[$"{jobID}-{reportTemplateID}"] = workbookData;
								if (!ribbon.shared.Online)
								{
									Application.StatusBar = ElbeZo_Office_Plugin_Library.Properties.Resources.TextProcessingNamedRangesWorkbook;
									DataSet ds = GetValuationsTablesFromLocalDb(jobID);
									RenderDataSetLoaderMin.PopulateTableWithNamedRanges(workbook, ds, ref dt);
								}
								RaiseEvents = false;
								// The property is set to "false" and then to
								// RaiseEvents.ToString(), which yields "False" with a capital F.
								DocumentHelper.SetProperties(workbook, "SkipAllElbeZoEvents", "false");
								DocumentHelper.SetProperties(workbook, "SkipAllElbeZoEvents", RaiseEvents.ToString());

								LoadRenderFileVariables(workbook, jobID, scenarioId, reportTemplateID, dt, getJobs);
							}
							ConflictFinder cf = new ConflictFinder();
							string cardNum = Essential.GetCardNumberFormatMode(jobID.ToString());
							if (workbookData != null && builder != null)
							{
								int numNames = workbook.Names.Count;

								// we need to keep a map from cell address to named ranges for special fields (AF)
								Dictionary<string, List<string>> text2NameMap = new Dictionary<string, List<string>>();

								// Excel's Names collection is 1-based; the count is read once
								// before the loop.
								for (int i = 1; i <= numNames; i++)
								{
									Name name = workbook.Names.Item(i);
									Range rr;
									try
									{
										// Names that do not resolve to a range, such as constants,
										// formulas or broken references, throw here and are
										// skipped.
										rr = name.RefersToRange;
									}
									catch
									{
										continue;
									}

									var namedRangeName = name.Name;
									// Key is the sheet code name plus an absolute A1 address, for
									// example "Sheet1!$B$3", so several names on one cell share a
									// list.
									string cellAddress = rr.Worksheet.CodeName + @"!" +
												 rr.get_AddressLocal(1, 1, XlReferenceStyle.xlA1, null, null);
									List<string> names;
									if (!text2NameMap.TryGetValue(cellAddress, out names))
									{
										//no need for case insensitive, we expect cell text have be exact match to cellAddress
										names = new List<string>();
										text2NameMap.Add(cellAddress, names);
									}

									names.Add(namedRangeName);
									string[] tokens = namedRangeName.Split('.');
									// Example: "AF.12.Area.1.55.S1.Display" has seven tokens, so
									// the field is looked up as "Area55". Names already in
									// NamedRangeValues, for instance in reused WorkbookData, are
									// not processed again.
									if (tokens.Length == 7 && tokens[0] == @"AF" && !workbookData.NamedRangeValues.ContainsKey(namedRangeName))
									{
										try
										{
											//AF.FID.FieldName.Span.EntryId.Sheet.DisplayField or AF.FID.FieldName.Span.EntryId.Sheet.SpecialType
											FieldBase field = FieldFactory.GetField($"{tokens[2]}{tokens[4]}", jobID.ToString()) ?? builder?.LoadSpecialField(tokens[5], tokens[4], tokens[4], tokens[3]);
											// The lookup falls back to LoadSpecialField using the
											// sheet, entry id (twice) and span tokens. A name
											// still unresolved is logged and skipped, but it stays
											// in text2NameMap.
											if (field == null)
											{
												VPLogger.Debug($"{namedRangeName} can not be used to find field in pre conflictFinder loop");
												continue;
											}
											string docText = PrepareDocTextForConflictCheck(rr, field);
											// Cells holding a formula, or carrying a comment that
											// starts with "VPRightBack.", are stored per sheet
											// code name. Dictionary.Add throws on a repeated name,
											// which the catch below absorbs.
											if (rr.HasFormula || (rr.Comment != null && rr.Comment.Text().StartsWith("VPRightBack.")))
											{
												string sheetCodeName = GetSheetCodeName(rr.Worksheet);
												if (!workbookData.vpRightBacks.ContainsKey(sheetCodeName))
												{
													workbookData.vpRightBacks[sheetCodeName] = new Dictionary<string, VPCell>();
												}
												VPCell cell = new VPCell
												{
													CellRef = rr,
													Value = docText,
													Name = namedRangeName
												};
												workbookData.vpRightBacks[sheetCodeName].Add(namedRangeName, cell);

												// The marker comment is removed once it has been
												// recorded, so it is not picked up again on the next
												// open.
												if (rr.Comment != null && rr.Comment.Text().StartsWith("VPRightBack."))
												{
													rr.ClearComments();
												}

												field.hasFormula = true;
												field.IsUpdatable = false;
											}
											// Excluded fields and cells showing an Excel error are
											// never checked for conflicts, but their values and
											// ranges are still recorded.
											if (!field.IsExcludeConflict && !Application.WorksheetFunction.IsError(rr))
												cf.FindConflict(docText, field, cardNum);
											// Record named range values in case user wants revert values saved to workbook
											workbookData.NamedRangeValues.Add(namedRangeName, docText);
											// Make list of ranges in order to clear formatting later (usually comes from map file)
											workbookData.VPRanges.Add(rr);
											// Handle embedded dropdown lists
											field.AddControl(tokens[1]);

										}
										catch (Exception ex)
										{
											// A failure on one name is logged and the loop moves
											// on; any later steps for that name are not done.
											VPLogger.Error(ex);
										}
									}
								}
								foreach (List<string> nlist in text2NameMap.Values)
								{
									//some cell may have multiple name so in that case the AF name should be given priority
									if (nlist.Count > 1)
									{
										// Example: a cell named both "Total" and an AF name gives
										// names2Tags["Total"] = that AF name. Only the first AF
										// name in the list is used.
										string afname = nlist.Find(x => x.StartsWith("AF"));
										if (afname != null)
										{
											foreach (string name in nlist)
											{
												if (!name.StartsWith("AF"))
												{
													//all other name will be mapped to AF names since AF names will be the key in vpranges dictionary 
													workbookData.names2Tags[name] = afname;
												}
											}
										}
									}
								}

								// Shows the conflict window parented to Excel's window handle.
								// Each field the user accepts is written back to its table, key
								// and field.
								foreach (FieldBase acceptedField in cf.TriggerWindow(jobID.ToString(), Application.Hwnd))
								{
									SetCellValue(acceptedField.JobID, acceptedField.Table, acceptedField.KeyId, acceptedField.FieldName, acceptedField.Value, true);
								}
								// Called directly so window-level state is refreshed for this
								// workbook without waiting for an activation event.
								Application_WindowActivate(workbook, Application.ActiveWindow);
							}

							// Marks the workbook unchanged, so the setup steps above do not count
							// as unsaved edits.
							workbook.Saved = true;

							ribbon.grpDataActivity.Visible = true;
							if (RaiseEvents)
							{
								Marshal.ReleaseComObject(workbook);
							}

							// async
							if (initTask != null)
							{
								await initTask;
							}
							// Runs only after the background load finishes. If that task throws,
							// control jumps to the outer catch and these sheets are not hidden
							// again.
							foreach (Worksheet wSheet in hiddenSheets)
							{
								wSheet.Visible = XlSheetVisibility.xlSheetHidden;
							}
							hiddenSheets = null;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Every failure reaches this handler, including parse errors and exceptions from
				// the awaited load task.
				ExceptionPublisher.PublishEx(ex);
			}
		}
	}
}
