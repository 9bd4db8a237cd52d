// Stand-in for the SOAP 1.1 layer of the outside web services (Axis-style RPC/encoded): reads the
// call out of a request envelope and writes the reply and fault envelopes their clients parse.
using System.Security;
using System.Xml;

namespace ServiceStandIns
{
    /// <summary>The call in a SOAP request: the first element of the Body and the Header.</summary>
    public class SoapCall
    {
        public const string EnvelopeNs = "http://schemas.xmlsoap.org/soap/envelope/";

        public string Method { get { return Element.LocalName; } }
        public string Namespace { get { return Element.NamespaceURI; } }
        public XmlElement Element { get; private set; }
        public XmlElement Header { get; private set; }

        /// <summary>The call in body, or null when body is not a SOAP envelope with a call in its Body.</summary>
        public static SoapCall Parse(string body)
        {
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            try { doc.LoadXml(body ?? ""); }
            catch (XmlException) { return null; }
            XmlElement envelope = doc.DocumentElement;
            if (envelope == null || envelope.LocalName != "Envelope" || envelope.NamespaceURI != EnvelopeNs) return null;
            XmlElement soapBody = Child(envelope, "Body");
            XmlElement call = soapBody == null ? null : First(soapBody);
            return call == null ? null : new SoapCall { Element = call, Header = Child(envelope, "Header") };
        }

        /// <summary>Text of the call's parameter element of that name (namespace ignored), or null.</summary>
        public string Part(string name)
        {
            XmlElement e = Child(Element, name);
            return e == null ? null : e.InnerText;
        }

        /// <summary>Text of the header element of that name (namespace ignored), or null.</summary>
        public string HeaderValue(string name)
        {
            XmlElement e = Header == null ? null : Child(Header, name);
            return e == null ? null : e.InnerText;
        }

        static XmlElement Child(XmlElement parent, string localName)
        {
            foreach (XmlNode n in parent.ChildNodes)
                if (n is XmlElement e && e.LocalName == localName) return e;
            return null;
        }

        static XmlElement First(XmlElement parent)
        {
            foreach (XmlNode n in parent.ChildNodes)
                if (n is XmlElement e) return e;
            return null;
        }
    }

    public static class Soap
    {
        const string Head = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
            + "<soapenv:Envelope xmlns:soapenv=\"" + SoapCall.EnvelopeNs + "\""
            + " xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">"
            + "<soapenv:Body>";
        const string Tail = "</soapenv:Body></soapenv:Envelope>";

        /// <summary>RPC/encoded reply: &lt;ns1:METHODResponse&gt;&lt;RETURNNAME xsi:type="xsd:string"&gt;value&lt;/...&gt;.</summary>
        public static string Reply(string ns, string method, string returnName, string value)
        {
            return Head
                + "<ns1:" + method + "Response soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:ns1=\"" + ns + "\">"
                + "<" + returnName + " xsi:type=\"xsd:string\">" + SecurityElement.Escape(value ?? "") + "</" + returnName + ">"
                + "</ns1:" + method + "Response>" + Tail;
        }

        /// <summary>SOAP 1.1 fault (sent with HTTP status 500).</summary>
        public static string Fault(string code, string text)
        {
            return Head + "<soapenv:Fault><faultcode>soapenv:" + code + "</faultcode>"
                + "<faultstring>" + SecurityElement.Escape(text ?? "") + "</faultstring></soapenv:Fault>" + Tail;
        }
    }
}
