namespace ElbeZo_Office_Plugin_Library.Synchronization
{
    /// <summary>One field value sent through the hub; JobId is "clientHash:jobId".</summary>
    public class UpdateValueData
    {
        public string JobId { get; set; }
        public string TableName { get; set; }
        public string KeyValue { get; set; }
        public string FieldName { get; set; }
        public string FriendlyName { get; set; }
        public string DataType { get; set; }
        public string Value { get; set; }
        public long Size { get; set; }
    }

    /// <summary>A job's rendered chunks and charts (an .xlsx document) sent through the hub.</summary>
    public class UpdateRangeData
    {
        public string JobId { get; set; }
        public byte[] Document { get; set; }
    }
}
