/*
 * Keeps a static queue of workbooks waiting for formula recalculation, with each workbook queued
 * at most once, plus a timestamp of the last logged activity. AddTask adds workbooks to the queue,
 * and RunTasks takes a snapshot of the queue and then removes each workbook in it.
 */
using Microsoft.Office.Interop.Excel;
using System.Collections.Generic;
using System.Resources;
using System.Windows;
using System.Xml.Linq;
using System.Windows.Controls;
using static ElbeZo_Office_Plugin_Library.Common.Essential;
using System.Linq;
using System;
using VPLogger = ElbeZo_Office_Plugin_Library.Common.VPLogger;
using Forms = System.Windows.Forms;

namespace TalvaVex.Common
{
    internal static class VPTaskSheduler
    {
        /// <summary>
        /// The timestamp is set when the class is first used and reset by LogActivity.
        /// </summary>
        private static DateTime time = DateTime.Now;
        private static List<Workbook> calcTasks = new List<Workbook>();
        public enum TaskType
        {
            CalcFormulas
        }
        public static void LogActivity(string message, Workbook wb, Worksheet sheet)
        {
            time = DateTime.Now;
        }

        public static void AddTask(TaskType type, Workbook wb, Worksheet sheet = null)
        {
            switch (type)
            {
                case TaskType.CalcFormulas:
                    // A workbook that is already queued is not added a second time.
                    if (!calcTasks.Contains(wb)) { calcTasks.Add(wb); }
                    break;

                default:
                    break;
            }

        }

        public static async void RunTasks()
        {
            if (calcTasks.Count > 0)
            {
                // The removals go through a copy so that the list is not changed while it is being
                // enumerated. After the loop, the queue is empty.
                var tasks = calcTasks.ToArray();
                foreach (Workbook task in tasks)
                {
                    calcTasks.Remove(task);
                }

            }
        }
    }
}
