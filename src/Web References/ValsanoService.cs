/*
 * Sends a batch of SMS to the gateway in one SOAP call, templateSMS, with the username and
 * password carried in a SOAP header rather than in the body.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace ContactInvitation.ValsanoService
{
    /// <summary>Client of the SMS gateway's SOAP service; Functions.SendSMS sets its Url.</summary>
    [WebServiceBinding(Name = "ValsanoServiceSoap", Namespace = "http://tempuri.org/")]
    public class ValsanoService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Sent as the header of templateSMS; the SoapHeader attribute below names this property by
        /// string, so the two names must stay in step.
        /// </summary>
        public AuthHeader AuthHeaderValue { get; set; }

        [SoapHeader("AuthHeaderValue")]
        [SoapDocumentMethod("http://tempuri.org/templateSMS", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string templateSMS(Sms sms)
        {
            object[] results = this.Invoke("templateSMS", new object[] { sms });
            return (string)results[0];
        }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    [XmlRoot(Namespace = "http://tempuri.org/", IsNullable = false)]
    public class AuthHeader : SoapHeader
    {
        public string username { get; set; }
        public string password { get; set; }
    }

    /// <summary>One batch: each field holds one value per SMS, joined by "!#!".</summary>
    [XmlType(Namespace = "http://tempuri.org/")]
    public class Sms
    {
        /// <summary>
        /// All fields are strings, so numeric values such as the type or priority travel as text;
        /// within a batch, one SMS takes the same position in every field.
        /// </summary>
        public string sms_type_id { get; set; }
        public string unicodeMessage { get; set; }
        public string phoneNumber { get; set; }
        public string message { get; set; }
        public string priority { get; set; }
        public string notify { get; set; }
        public string senderId { get; set; }
        public string vbApp { get; set; }
        public string vbIdTime { get; set; }
        public string destinationPort { get; set; }
    }
}
