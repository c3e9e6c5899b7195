/*
 * Calls three operations of the push server over SOAP: one message to an iPhone token, one to an
 * Android token, and a bulk send for several devices in one request. Each method passes its
 * arguments to Invoke in the order the wrapped request expects and returns the first element of
 * the reply as a string.
 */
using System.Configuration;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace ContactInvitation.Push
{
    /// <summary>
    /// Client of the push server's SOAP service; its address is the appSetting
    /// ContactInvitation_Push_MP.
    /// </summary>
    [WebServiceBinding(Name = "MPSoap", Namespace = "http://tempuri.org/")]
    public class MP : SoapHttpClientProtocol
    {
        public MP()
        {
            // Read on each construction; a missing setting leaves Url null.
            this.Url = ConfigurationManager.AppSettings["ContactInvitation_Push_MP"];
        }

        [SoapDocumentMethod("http://tempuri.org/SendPushMsg2iPhone", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string SendPushMsg2iPhone(string appId, string token, string message, string title, string data)
        {
            // The names and order of these arguments form the request element, so reordering the
            // parameters changes what the server receives.
            object[] results = this.Invoke("SendPushMsg2iPhone", new object[] { appId, token, message, title, data });
            return (string)results[0];
        }

        [SoapDocumentMethod("http://tempuri.org/SendPushMsg2Android", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string SendPushMsg2Android(string appId, string token, string message, string title, string data)
        {
            object[] results = this.Invoke("SendPushMsg2Android", new object[] { appId, token, message, title, data });
            return (string)results[0];
        }

        [SoapDocumentMethod("http://tempuri.org/SendPushMsgBulk", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string SendPushMsgBulk(string appId, Device[] devices, string title)
        {
            // One call for all devices: each Device carries its own token, type and message, while
            // the title is shared.
            object[] results = this.Invoke("SendPushMsgBulk", new object[] { appId, devices, title });
            return (string)results[0];
        }
    }

    /// <summary>
    /// Serialized in the service namespace as one element of the bulk request's array.
    /// </summary>
    [XmlType(Namespace = "http://tempuri.org/")]
    public class Device
    {
        public string Token { get; set; }
        public string Type { get; set; }
        public string Message { get; set; }
    }
}
