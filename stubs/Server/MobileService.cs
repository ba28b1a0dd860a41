// Stand-in for the company's mobile web service (ASMX, SOAP 1.1, document/literal, namespace
// http://tempuri.org/): SendMobileData stores the rows of each table by "_Record_Action"
// (A adds, U updates or adds, D deletes; rows without one are added) and answers what it stored;
// SaveMobileRecord stores the first table's record under the table's next key (never one given
// before) and answers it in NewKey; UploadSubreport stores the file. Tables are kept in memory
// and as XML under DATA/tables, files under DATA/subreports.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace ServerStandIn
{
    internal class MobileService
    {
        public const string Path = "MobileService.asmx";
        private const string Ns = "http://tempuri.org/", SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";

        private readonly Dictionary<string, DataTable> _tables = new Dictionary<string, DataTable>(StringComparer.OrdinalIgnoreCase);
        private readonly string _tableFolder, _fileFolder;

        public MobileService(string folder)
        {
            _tableFolder = System.IO.Path.Combine(folder, "tables");
            _fileFolder = System.IO.Path.Combine(folder, "subreports");
            Directory.CreateDirectory(_tableFolder);
            Directory.CreateDirectory(_fileFolder);
            foreach (string file in Directory.GetFiles(_tableFolder, "*.xml"))
            {
                var table = new DataTable();
                table.ReadXml(file);
                _tables[table.TableName] = table;
            }
        }

        public string Handle(string envelope, out int status)
        {
            var document = new XmlDocument();
            document.LoadXml(envelope);
            // The operation is picked from the first element in the SOAP Body, and neither its
            // namespace nor the SOAPAction header is checked, whereas ASMX routes a request by its
            // SOAPAction header by default.
            XmlElement call = document.GetElementsByTagName("Body", SoapNs).OfType<XmlElement>().First().ChildNodes.OfType<XmlElement>().First();
            Func<string, XmlElement> argument = name => call.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == name);
            status = 200;
            try
            {
                lock (_tables)
                {
                    switch (call.LocalName)
                    {
                        case "SendMobileData":
                            return Answer(call.LocalName, w => w.WriteString(Store(ReadDataSet(argument("data")))));
                        case "SaveMobileRecord":
                            DataSet keys = SaveRecord(ReadDataSet(argument("data")));
                            return Answer(call.LocalName, w => { keys.WriteXmlSchema(w); keys.WriteXml(w, XmlWriteMode.DiffGram); });
                        case "UploadSubreport":
                            string file = System.IO.Path.Combine(_fileFolder, string.Join("_", argument("jobId").InnerText, argument("templateId").InnerText,
                                argument("scenarioId").InnerText, System.IO.Path.GetFileName(argument("fileName").InnerText)));
                            byte[] content = Convert.FromBase64String(argument("content").InnerText);
                            File.WriteAllBytes(file, content);
                            return Answer(call.LocalName, w => w.WriteString(new FileInfo(file).Length == content.Length ? "true" : "false"));
                        default:
                            throw new InvalidOperationException("Unknown operation " + call.LocalName);
                    }
                }
            }
            catch (Exception ex)
            {
                status = 500;
                return Envelope(w =>
                {
                    w.WriteStartElement("soap", "Fault", SoapNs);
                    w.WriteElementString("faultcode", "soap:Server");
                    // The faultstring is the bare exception message and no detail element follows,
                    // whereas ASMX puts "Server was unable to process request. --->" ahead of the
                    // message and adds an empty detail element.
                    w.WriteElementString("faultstring", ex.Message);
                    w.WriteEndElement();
                });
            }
        }

        private static DataSet ReadDataSet(XmlElement parameter)
        {
            var data = new DataSet();
            XmlElement schema = parameter.ChildNodes.OfType<XmlElement>().First(e => e.LocalName == "schema");
            data.ReadXmlSchema(new XmlNodeReader(schema));
            XmlElement diffgram = parameter.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "diffgram");
            if (diffgram != null)
            {
                data.ReadXml(new XmlNodeReader(diffgram), XmlReadMode.DiffGram);
            }
            return data;
        }

        /// <summary>Stores every row by its action; returns one line per table.</summary>
        private string Store(DataSet data)
        {
            var answer = new StringBuilder();
            foreach (DataTable incoming in data.Tables)
            {
                int added = 0, updated = 0, deleted = 0;
                DataTable table = Table(incoming);
                string key = KeyColumn(incoming);
                foreach (DataRow row in incoming.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted))
                {
                    string action = incoming.Columns.Contains("_Record_Action") ? Convert.ToString(row["_Record_Action"]) : "";
                    DataRow stored = action == "A" || action == "" ? null
                        : table.Rows.Cast<DataRow>().FirstOrDefault(r => Convert.ToString(r[key]) == Convert.ToString(row[key]));
                    if (action == "D")
                    {
                        if (stored != null)
                        {
                            table.Rows.Remove(stored);
                            deleted++;
                        }
                        continue;
                    }
                    if (stored == null)
                    {
                        stored = table.Rows.Add();
                        added++;
                    }
                    else
                    {
                        updated++;
                    }
                    foreach (DataColumn column in incoming.Columns)
                    {
                        stored[column.ColumnName] = row[column];
                    }
                }
                Save(table);
                answer.AppendFormat("{0}: {1} added, {2} updated, {3} deleted", incoming.TableName, added, updated, deleted).AppendLine();
            }
            return answer.ToString();
        }

        /// <summary>Gives the first table's records the table's next keys, then stores everything.</summary>
        private DataSet SaveRecord(DataSet data)
        {
            DataTable record = data.Tables[0];
            DataTable table = Table(record);
            string key = KeyColumn(record);
            int.TryParse(Convert.ToString(table.ExtendedProperties["LastKey"]), out int next);
            next = table.Rows.Cast<DataRow>().Select(r => int.TryParse(Convert.ToString(r[key]), out int k) ? k : 0).Concat(new[] { next }).Max();
            var keys = new DataSet("Result");
            DataTable answer = keys.Tables.Add(record.TableName);
            answer.Columns.Add("NewKey", typeof(int));
            foreach (DataRow row in record.Rows)
            {
                row[key] = ++next;
                answer.Rows.Add(next);
            }
            table.ExtendedProperties["LastKey"] = next.ToString();
            Store(data);
            return keys;
        }

        /// <summary>The stored table of that name, with every column the incoming one has.</summary>
        private DataTable Table(DataTable incoming)
        {
            if (!_tables.TryGetValue(incoming.TableName, out DataTable table))
            {
                _tables[incoming.TableName] = table = new DataTable(incoming.TableName);
            }
            foreach (DataColumn column in incoming.Columns)
            {
                if (!table.Columns.Contains(column.ColumnName))
                {
                    table.Columns.Add(column.ColumnName, column.DataType);
                }
            }
            return table;
        }

        /// <summary>The add-in's key naming: "so_X" is keyed on XID, other tables on TableID, else the first column.</summary>
        private static string KeyColumn(DataTable table)
        {
            string name = (table.TableName.StartsWith("so_") ? table.TableName.Substring(3) : table.TableName) + "ID";
            return table.Columns.Contains(name) ? name : table.Columns[0].ColumnName;
        }

        private void Save(DataTable table)
        {
            table.WriteXml(System.IO.Path.Combine(_tableFolder, string.Concat(table.TableName.Split(System.IO.Path.GetInvalidFileNameChars())) + ".xml"), XmlWriteMode.WriteSchema);
        }

        private static string Answer(string method, Action<XmlWriter> result)
        {
            return Envelope(w =>
            {
                w.WriteStartElement(method + "Response", Ns);
                w.WriteStartElement(method + "Result", Ns);
                result(w);
                w.WriteEndElement();
                w.WriteEndElement();
            });
        }

        private static string Envelope(Action<XmlWriter> body)
        {
            var text = new StringBuilder();
            // Answers carry no XML declaration here, while ASMX begins each SOAP response with
            // one.
            using (XmlWriter w = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                w.WriteStartElement("soap", "Envelope", SoapNs);
                w.WriteStartElement("soap", "Body", SoapNs);
                body(w);
                w.WriteEndElement();
                w.WriteEndElement();
            }
            return text.ToString();
        }
    }
}
