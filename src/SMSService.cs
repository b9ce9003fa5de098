/*
 * Calls two operations of an SMS SOAP service, templateSMS and broadcast. Each takes one Sms and
 * returns the service's reply as a string. A caller sets the Url inherited from
 * SoapHttpClientProtocol and AuthHeaderValue, fills in an Sms, then calls one of the methods.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace elriDor.SMSService
{
    /// <summary>
    /// Client proxy of the SMS SOAP service, in the form a web reference generates: SOAP 1.1,
    /// document/literal, the AuthHeader sent as a SOAP header with every call.
    /// </summary>
    [WebServiceBinding(Name = "ElbaridServiceSoap", Namespace = "http://tempuri.org/")]
    public class ElbaridService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Set this before calling. The SoapHeader attributes name this field, so its username and
        /// password go out in the header of every call.
        /// </summary>
        public AuthHeader AuthHeaderValue;

        [SoapHeader("AuthHeaderValue")]
        [SoapDocumentMethod("http://tempuri.org/templateSMS", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string templateSMS(Sms sms)
        {
            // Invoke serializes sms under the templateSMS operation; the single return value comes
            // back as results[0] and is cast to string.
            object[] results = Invoke("templateSMS", new object[] { sms });
            return (string)results[0];
        }

        [SoapHeader("AuthHeaderValue")]
        [SoapDocumentMethod("http://tempuri.org/broadcast", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string broadcast(Sms sms)
        {
            object[] results = Invoke("broadcast", new object[] { sms });
            return (string)results[0];
        }
    }

    /// <summary>
    /// Serialized as the SOAP header element, in the same namespace as the operations.
    /// </summary>
    [XmlType(Namespace = "http://tempuri.org/")]
    [XmlRoot(Namespace = "http://tempuri.org/", IsNullable = false)]
    public class AuthHeader : SoapHeader
    {
        public string username;
        public string password;
    }

    /// <summary>
    /// Every field is a string, priority and notify included, so values are sent exactly as set,
    /// with no conversion.
    /// </summary>
    [XmlType(Namespace = "http://tempuri.org/")]
    public class Sms
    {
        public string phoneNumber;
        public string message;
        public string unicodeMessage;
        public string sms_type_id;
        public string priority;
        public string notify;
        public string senderId;
        public string vbApp;
        public string vbIdTime;
    }
}
