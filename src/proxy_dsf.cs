// Proxy cliente do serviço LoteRps da prefeitura (rpc/encoded), no formato gerado pelo wsdl.exe.
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace proxy_dsf
{
    /// <summary>
    /// The endpoint is the inherited Url property, and it has to be set before any call because no
    /// constructor here gives it a value.
    /// </summary>
    [WebServiceBinding(Name = "LoteRpsSoapBinding", Namespace = "http://proces.wsnfe2.dsfnet.com.br")]
    public class LoteRpsService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Each method below is an rpc/encoded call with an empty SOAPAction. The request body
        /// holds an element named after the method, in the binding's namespace. That element's
        /// single mensagemXml parameter carries the whole request XML as escaped text.
        /// </summary>
        [SoapRpcMethod("", RequestNamespace = "http://proces.wsnfe2.dsfnet.com.br", ResponseNamespace = "http://proces.wsnfe2.dsfnet.com.br")]
        [return: SoapElement("enviarReturn")]
        public string enviar(string mensagemXml)
        {
            // Invoke returns the response parts in order. The only part, enviarReturn, is again
            // XML carried as a string, and the cast throws if the part holds anything other than a
            // string or null.
            object[] results = this.Invoke("enviar", new object[] { mensagemXml });
            return ((string)(results[0]));
        }

        [SoapRpcMethod("", RequestNamespace = "http://proces.wsnfe2.dsfnet.com.br", ResponseNamespace = "http://proces.wsnfe2.dsfnet.com.br")]
        [return: SoapElement("enviarSincronoReturn")]
        public string enviarSincrono(string mensagemXml)
        {
            object[] results = this.Invoke("enviarSincrono", new object[] { mensagemXml });
            return ((string)(results[0]));
        }

        /// <summary>
        /// testeEnviar takes and returns the same kind of string as enviar; only the operation name
        /// sent differs.
        /// </summary>
        [SoapRpcMethod("", RequestNamespace = "http://proces.wsnfe2.dsfnet.com.br", ResponseNamespace = "http://proces.wsnfe2.dsfnet.com.br")]
        [return: SoapElement("testeEnviarReturn")]
        public string testeEnviar(string mensagemXml)
        {
            object[] results = this.Invoke("testeEnviar", new object[] { mensagemXml });
            return ((string)(results[0]));
        }

        [SoapRpcMethod("", RequestNamespace = "http://proces.wsnfe2.dsfnet.com.br", ResponseNamespace = "http://proces.wsnfe2.dsfnet.com.br")]
        [return: SoapElement("consultarLoteReturn")]
        public string consultarLote(string mensagemXml)
        {
            object[] results = this.Invoke("consultarLote", new object[] { mensagemXml });
            return ((string)(results[0]));
        }

        [SoapRpcMethod("", RequestNamespace = "http://proces.wsnfe2.dsfnet.com.br", ResponseNamespace = "http://proces.wsnfe2.dsfnet.com.br")]
        [return: SoapElement("cancelarReturn")]
        public string cancelar(string mensagemXml)
        {
            object[] results = this.Invoke("cancelar", new object[] { mensagemXml });
            return ((string)(results[0]));
        }
    }
}
