using System;

namespace EscrituradorDll
{
    /// <summary>
    /// Holds the inputs for one request. Every property starts as null, and Requisicao treats a
    /// null Xml as a GET and a null Action as a non-SOAP body, so leave any unused field unset.
    /// </summary>
    public class DadosEscrituradorDTo
    {
        /// <summary>
        /// Serial do certificado instalado na máquina
        /// </summary>
        public string Serial { get; set; } = null;
        /// <summary>
        /// Path do certificado do cliente
        /// </summary>
        public string CaminhoCertificado { get; set; } = null;

        /// <summary>
        /// Senha do certificado do cliente, caso serial não seja informado
        /// </summary>
        public string Senha { get; set; } = null;
        /// <summary>
        /// String do certificado em Base64
        /// </summary>
        public string Certificado { get; set; } = null;
        /// <summary>
        /// Representação em string do XML
        /// </summary>
        public string Xml { get; set; } = null;
        /// <summary>
        /// Parametro SOAPAction (caso seja requisição que utilize SOAP)
        /// </summary>
        public string Action { get; set; } = null;
        /// <summary>
        /// URL do serviço
        /// </summary>
        public string Url { get; set; } = null;
    }
}
