using System;
using System.Runtime.InteropServices;

namespace EscrituradorDll
{
    /// <summary>
    /// Because of ClassInterfaceType.None, COM clients see only the members of IEscriturador.
    /// SolicitarCaminhoCertificadoXmlAction has no attribute of its own but is still reachable
    /// through that interface.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class EscrituradorRequisicao : IEscriturador
    {
        /// <summary>
        /// COM activation needs a public parameterless constructor.
        /// </summary>
        public EscrituradorRequisicao()
        {
        }

        /// <summary>
        /// Realiza a requisição
        /// </summary>
        /// <param name="certificado">Certificado X509 em Base64</param>
        /// <param name="senha">Senha do certificado X509</param>
        /// <param name="url">URL do serviço</param>
        /// <param name="xml">Corpo do envelope SOAP</param>
        /// <param name="action">Identificador da operação na URL\WSDL</param>
        /// <returns></returns>
        [ComVisible(true)]
        public string SolicitarCertificadoXmlAction(string certificado, string senha, string url, string xml, string action)
        {
            var dadosEntrada = new DadosEscrituradorDTo
            {
                Certificado = certificado,
                Senha = senha,
                Url = url,
                Xml = xml,
                Action = action
            };

            // Action and Xml are both required here, so a SOAP POST is always sent.
            ValidaParametros(dadosEntrada);

            var req = new Requisicao();

            var result = req.Iniciar(dadosEntrada);

            return result;
        }

        /// <summary>
        /// Realiza a requisição com certificado, sem action
        /// </summary>
        /// <param name="certificado">Certificado X509 em Base64</param>
        /// <param name="senha">Senha do certificado X509</param>
        /// <param name="url">URL do serviço</param>
        /// <param name="xml">Corpo da requisição</param>
        /// <returns></returns>
        [ComVisible(true)]
        public string SolicitarCertificadoXml(string certificado, string senha, string url, string xml)
        {
            var dadosEntrada = new DadosEscrituradorDTo
            {
                Certificado = certificado,
                Senha = senha,
                Url = url,
                Xml = xml,
            };

            // Action is never set on this path, so Requisicao sends a plain application/xml POST.
            ValidaParametros(dadosEntrada, false);

            var req = new Requisicao();

            var result = req.Iniciar(dadosEntrada);

            return result;
        }

        /// <summary>
        /// Sends the request with a Base64 certificate and no body. Xml stays null, so Requisicao
        /// sends a GET.
        /// </summary>
        [ComVisible(true)]
        public string SolicitarCertificado(string certificado, string senha, string url)
        {
            var dadosEntrada = new DadosEscrituradorDTo
            {
                Certificado = certificado,
                Senha = senha,
                Url = url,
            };

            // Neither Xml nor Action is checked, because both are left null and the request
            // becomes a GET.
            ValidaParametros(dadosEntrada, false, false);

            var req = new Requisicao();

            var result = req.Iniciar(dadosEntrada);

            return result;
        }

        /// <summary>
        /// Sends a SOAP request signed with an installed certificate found by serial. No password
        /// is passed, and ValidaParametros rejects one when there is no file or Base64 certificate.
        /// </summary>
        [ComVisible(true)]
        public string SolicitarSerialXmlAction(string serial, string url, string xml, string action)
        {
            var dadosEntrada = new DadosEscrituradorDTo
            {
                Serial = serial,
                Url = url,
                Xml = xml,
                Action = action
            };

            ValidaParametros(dadosEntrada);

            var req = new Requisicao();

            var result = req.Iniciar(dadosEntrada);

            return result;
        }

        /// <summary>
        /// Realiza a requisição com serial de máquina, sem action
        /// </summary>
        /// <param name="serial">Serial do certificado X509</param>
        /// <param name="url">URL do serviço</param>
        /// <param name="xml">Corpo da requisição</param>
        /// <returns></returns>
        [ComVisible(true)]
        public string SolicitarSerialXml(string serial, string url, string xml)
        {
            var dadosEntrada = new DadosEscrituradorDTo
            {
                Serial = serial,
                Url = url,
                Xml = xml,
            };

            ValidaParametros(dadosEntrada, false);

            var req = new Requisicao();

            var result = req.Iniciar(dadosEntrada);

            return result;
        }

        /// <summary>
        /// Realiza a requisição com serial
        /// </summary>
        /// <param name="serial">Serial do certificado X509</param>
        /// <param name="url">URL do serviço</param>
        /// <returns></returns>
        [ComVisible(true)]
        public string SolicitarSerial(string serial, string url)
        {
            var dadosEntrada = new DadosEscrituradorDTo
            {
                Serial = serial,
                Url = url,
            };

            // With Xml left null this becomes a GET.
            ValidaParametros(dadosEntrada, false, false);

            var req = new Requisicao();

            var result = req.Iniciar(dadosEntrada);

            return result;
        }

        /// <summary>
        /// Realiza a requisição com caminho de certificado, senha e action
        /// </summary>
        /// <param name="caminho">Caminho do certificado .PFX ou .P12</param>
        /// <param name="senha">Senha do certificado</param>
        /// <param name="url">URL do serviço</param>
        /// <param name="xml">Corpo do envelope SOAP</param>
        /// <param name="action">Identificador da operação na URL\WSDL</param>
        /// <returns></returns>
        public string SolicitarCaminhoCertificadoXmlAction(string caminho, string senha, string url, string xml, string action)
        {
            var dadosEntrada = new DadosEscrituradorDTo
            {
                CaminhoCertificado = caminho,
                Senha = senha,
                Xml = xml,
                Action = action,
                Url = url,
            };

            // Action and Xml are not required here. A null xml gives a GET, and a null action
            // gives a plain XML POST. Requisicao only checks for null, so empty strings still
            // count as present: an empty xml sends an empty POST body, and an empty action still
            // adds the SOAPAction header.
            ValidaParametros(dadosEntrada, false, false);

            var req = new Requisicao();

            var result = req.Iniciar(dadosEntrada);

            return result;
        }

        /// <summary>
        /// Realiza a validação dos dados de entrada
        /// </summary>
        /// <param name="dados">Dados de entrada da requisição</param>
        /// <exception cref="Exception">Exceção</exception>
        void ValidaParametros(DadosEscrituradorDTo dados, bool vAction = true, bool vXml = true)
        {
            // Every exception message is returned as-is to the COM caller.
            if (dados == null)
                throw new Exception("Necessário enviar os dados");

            // At least one certificate source is needed: a serial, a file path or Base64 text.
            if (string.IsNullOrEmpty(dados.Serial) && string.IsNullOrEmpty(dados.CaminhoCertificado) && string.IsNullOrEmpty(dados.Certificado))
                throw new Exception("Necessário informar o certificado ou serial");

            // A password is required exactly when a file or Base64 certificate is given. A
            // serial-only call must not carry one, as the next check shows. If a serial is sent
            // together with a Base64 certificate, both checks still apply, even though Requisicao
            // then uses the serial.
            if ((!string.IsNullOrEmpty(dados.CaminhoCertificado) || !string.IsNullOrEmpty(dados.Certificado)) && string.IsNullOrEmpty(dados.Senha))
                throw new Exception("Necessário informar a senha do certificado");

            if ((string.IsNullOrEmpty(dados.CaminhoCertificado) && string.IsNullOrEmpty(dados.Certificado)) && !string.IsNullOrEmpty(dados.Senha))
                throw new Exception("Necessário informar o certificado");

            if (string.IsNullOrEmpty(dados.Url))
                throw new Exception("Necessário informar a Url");

            // vAction and vXml default to true, so a call that passes no flags validates the full
            // SOAP form.
            if (vAction)
            {
                if (string.IsNullOrEmpty(dados.Action))
                    throw new Exception("Necessário informar a ação");
            }
            if (vXml)
            {
                if (string.IsNullOrEmpty(dados.Xml))
                    throw new Exception("Necessário informar o xml");
            }
        }

    }
}
