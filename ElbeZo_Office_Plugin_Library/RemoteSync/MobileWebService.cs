using System.Data;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using ElbeZo_Office_Plugin_Library.Common;

namespace ElbeZo_Office_Plugin_Library.RemoteSync
{
    /// <summary>
    /// Client proxy of the mobile web service (ASMX, SOAP 1.1) at MobileBaseURL + ServicePath.
    /// Records travel as DataSets whose rows carry "_Record_Action" (A, U or D).
    /// </summary>
    [WebServiceBinding(Name = "MobileServiceSoap", Namespace = Ns)]
    public class MobileWebService : SoapHttpClientProtocol
    {
        private const string Ns = "http://tempuri.org/";
        private const string ServicePath = "MobileService.asmx";

        public MobileWebService()
        {
            Url = Settings.GetConfigValue("MobileBaseURL") + ServicePath;
        }

        /// <summary>Stores the rows of every table by their action; returns the server's account of it.</summary>
        [SoapDocumentMethod(Ns + "SendMobileData", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal,
            ParameterStyle = SoapParameterStyle.Wrapped)]
        public string SendMobileData(DataSet data)
        {
            return (string)Invoke("SendMobileData", new object[] { data })[0];
        }

        /// <summary>Adds the first table's record; the answer's first table holds its key in NewKey.</summary>
        [SoapDocumentMethod(Ns + "SaveMobileRecord", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal,
            ParameterStyle = SoapParameterStyle.Wrapped)]
        public DataSet SaveMobileRecord(DataSet data)
        {
            return (DataSet)Invoke("SaveMobileRecord", new object[] { data })[0];
        }

        /// <summary>Stores a subreport workbook for the job; true when the server kept it.</summary>
        [SoapDocumentMethod(Ns + "UploadSubreport", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal,
            ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool UploadSubreport(int jobId, int templateId, int scenarioId, string fileName, byte[] content)
        {
            return (bool)Invoke("UploadSubreport", new object[] { jobId, templateId, scenarioId, fileName, content })[0];
        }
    }

    public static class MobileWebServiceFactory
    {
        public static MobileWebService NewService()
        {
            return new MobileWebService();
        }
    }
}
