using System.Collections.Generic;
using ElbeZo_Office_Plugin_Library.Common;

namespace ElbeZo_Office_Plugin_Library.Model
{
    /// <summary>An object of a job: a field, a tab, a photo or a document.</summary>
    public class VPObject
    {
        public string ID { get; set; }
        public string KeyID { get; set; }
        public string SubKeyID { get; set; }
        public string JobID { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>A field of a job's record (FieldId + KeyId identify it) with its value and the cells showing it.</summary>
    public class FieldBase : VPObject
    {
        private string value;

        public string FieldId { get; set; }
        public string FieldName { get; set; }
        public string Table { get; set; }
        public string DataType { get; set; }
        public string BaseDataType { get; set; }
        public int DecimalPlaces { get; set; }
        public bool AlwaysShowDecimals { get; set; }
        public bool IsExcludeConflict { get; set; }
        public bool IsUpdatable { get; set; } = true;
        public bool hasFormula { get; set; }

        public string KeyId
        {
            get { return KeyID; }
        }

        /// <summary>The value as shown; setting a different one marks the field changed until it is saved.</summary>
        public string Value
        {
            get { return value; }
            set
            {
                if (this.value == value)
                {
                    return;
                }
                this.value = value;
                IsValueChanged = true;
            }
        }

        public bool IsValueChanged { get; internal set; }

        /// <summary>The ids of the controls (the counters of the AF names) showing the field.</summary>
        public List<string> Controls { get; } = new List<string>();

        /// <summary>The field holding this one's value in words, if it has one.</summary>
        public FieldBase AssociatedInWordsField
        {
            get { return FieldFactory.InWordsFields.TryGetValue(FieldName ?? "", out string inWords)
                ? FieldFactory.GetField(inWords, KeyId, JobID) : null; }
        }

        public void AddControl(string controlId)
        {
            lock (Controls)
                if (!Controls.Contains(controlId))
                {
                    Controls.Add(controlId);
                }
        }

        public void RemoveControl(string controlId)
        {
            lock (Controls)
                Controls.Remove(controlId);
        }
    }

    public class Tab : VPObject
    {
    }

    public class TabOptions
    {
        public string ID { get; set; }
        public string DisplayName { get; set; }
        public int DisplayPosition { get; set; }
        public string ParentTabID { get; set; }
    }

    public class Photo : VPObject
    {
        public string ImagePath { get; set; }
    }

    public class VPDocument : VPObject
    {
        public List<string> AllPagesPaths { get; } = new List<string>();
    }
}
