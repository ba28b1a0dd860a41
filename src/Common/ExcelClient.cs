/*
 * Receives field updates pushed over the SignalR bus, applies them to the workbook and sends
 * rendered range documents back. A configuration flag gates incoming updates. Each update then
 * either goes to the ribbon as a job status change or is written into its field object and cell,
 * followed by any linked in-words field.
 */
using System;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.Synchronization;
using ElbeZo_Office_Plugin_Library.UI.Ribbon;

namespace TalvaVex.Common
{
    internal class ExcelClient : BusClient
    {
        public override void ValuesUpdated(UpdateValueData data)
        {
            VPLogger.Info(string.Format("SignarR Hub: \"Excel\" received {0} bytes of field data", data.Size));
            // Boolean.Parse throws on any setting other than true or false, so such a value raises
            // an exception instead of skipping the update.
            if (!Boolean.Parse(Settings.GetConfigValue("rtsyncenabled"))) return;

            // Fields in this '#'-separated list leave the loading indicator unchanged below.
            bool statusUpdate = Utils.CheckList(data.FieldName, "DCValueAdoptedPSM#WeightedAVGLTA#WeightedAVGLTI#IncludeNLA");

            base.ValuesUpdated(data);
            if (data.Value == null) return;

			// Keeps the part after the first colon, so "ab12:42" gives "42". An id without a colon
			// throws here.
			var jobId = data.JobId.Split(':')[1];

            if (data.FieldName == "StatusID")
            {
                
                MainRibbonShared shared = Globals.ThisAddIn.GetMainRibbonShared();
                shared.JobStatusChanged(jobId, Int32.Parse(data.Value));
                return;       
            }
            
            string field = data.FieldName;
            string id = data.KeyValue;

            if (!statusUpdate)
                Globals.Ribbons.MainRibbon.shared.UpdateLoadingStatus(false);

            if (data.DataType == "CheckBox")
                data.Value = Utils.ConvertToYesNoBoolean(data.Value.ToString());

            FieldBase realField = FieldFactory.GetField(field, id, jobId);
            if (realField != null) realField.Value = data.Value;

            Globals.ThisAddIn.SetCellValue(jobId, data.TableName, id, field, data.Value,true);

            try
            {
                if (realField != null && realField.AssociatedInWordsField != null)
                {
                   // The words come from the value just assigned. Failures are only logged because
                   // the main cell is already written.
                   realField.AssociatedInWordsField.Value = Extensions.ToWords(realField.Value , Convert.ToInt32(jobId));
                   Globals.ThisAddIn.SetCellValue(realField.AssociatedInWordsField.JobID, realField.AssociatedInWordsField.Table,
                       realField.AssociatedInWordsField.KeyId, realField.AssociatedInWordsField.FieldName,
                       realField.AssociatedInWordsField.Value, true);
                }
            }
            catch (Exception exw)
            {
                VPLogger.Error(exw);
            }
        }

        public override void ValuesSent(bool waiting)
        {
            Globals.Ribbons.MainRibbon.shared.UpdateLoadingStatus(true);
        }

        public void SendRanges(string jobId, byte[] document)
        {
            if (IsConnected)
            {
                // Gives the hash:job form that ValuesUpdated splits apart.
                var updateData = new UpdateRangeData { JobId = ClientHash + ":" + jobId, Document = document };
                HubProxy.Invoke("UpdateRenderRanges", updateData);
            }
        }

        public override void ConnectionStateInfo(bool connected)
        {
            Globals.ThisAddIn.SetDataActivityToOffline(connected, true);
        }

    }
}
