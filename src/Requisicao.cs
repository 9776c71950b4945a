using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace EscrituradorDll
{
    /// <summary>
    /// Builds one request and returns the response body. The certificate is kept in a field only
    /// for the length of one Iniciar call.
    /// </summary>
    public class Requisicao
    {
        private X509Certificate2 _certificado;

        public Requisicao()
        {
            // This setting is process-wide. Every request in the host process, not just this one,
            // is limited to TLS 1.2 from the first construction onward.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            _certificado = null;
        }
        /// <summary>
        /// Inicia o processo de requisição
        /// </summary>
        /// <param name="_dadosRequisicao">Dados de entrada para a requisição</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public string Iniciar(DadosEscrituradorDTo _dadosRequisicao)
        {
            //Truque para função Stateless
            _certificado = null;
            //Identifica se as informações vieram com certificado, caminho de certificado ou serial
            //Serial deve ser de certificado instalado na máquina
            if (string.IsNullOrEmpty(_dadosRequisicao.Serial) && string.IsNullOrEmpty(_dadosRequisicao.CaminhoCertificado))
                _certificado = GeraCertificado(_dadosRequisicao.Certificado, _dadosRequisicao.Senha);
            else if (!string.IsNullOrEmpty(_dadosRequisicao.Serial))
                _certificado = GeraCertificadoMaquina(_dadosRequisicao.Serial);
            else if (!string.IsNullOrEmpty(_dadosRequisicao.CaminhoCertificado))
                _certificado = ObterCertificadoViaCaminho(_dadosRequisicao.CaminhoCertificado, _dadosRequisicao.Senha);

            // Order of precedence: a serial wins over a path, and a path wins over Base64. Base64
            // is used only when both the serial and the path are empty. Errors while loading a
            // certificate come from here without the "Erro: " prefix that MontaRequisicao adds.
            var retorno = MontaRequisicao(_dadosRequisicao);
            //Truque para função Stateless
            _certificado = null;

            return retorno;
        }
        /// <summary>
        /// Verifica o certificado informado e aplica
        /// </summary>
        /// <param name="serialNumber">Serial</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public X509Certificate2 GeraCertificadoMaquina(string serialNumber)
        {
            // Only the current user's personal store is searched, not the machine store.
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            // validOnly is false, so expired or untrusted certificates still match. The serial
            // must use the store's hex form.
            X509Certificate2Collection cert = store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumber, false);
            if (cert.Count == 0)
                throw new Exception("Problemas no certificado digital.");
            // If more than one certificate matches, the first one is used.
            return cert[0];
        }

        public X509Certificate2 ObterCertificadoViaCaminho(string caminho, string senha)
        {
            try
            {
                // Exportable lets the private key be exported from the loaded certificate.
                return new X509Certificate2(caminho, senha, X509KeyStorageFlags.Exportable);
            }
            catch (Exception e)
            {
                throw new Exception("Erro ao buscar o certificado. " + e.Message);
            }
        }
        /// <summary>
        /// Converte a string do certificado para X509
        /// </summary>
        /// <param name="certificado">string que representa o certificado </param>
        /// <param name="senha">Senha do certificado</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private X509Certificate2 GeraCertificado(string certificado, string senha)
        {
            try
            {
                // A string that is not valid Base64 throws FormatException, which ends up in the
                // message below.
                return new X509Certificate2(Convert.FromBase64String(certificado), senha);
            }
            catch (Exception e)
            {
                throw new Exception("Certificado inválido. " + e.Message);
            }
        }
        /// <summary>
        /// Realiza a requisição
        /// </summary>
        /// <param name="_dadosRequisicao">Dados da requisição</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private string MontaRequisicao(DadosEscrituradorDTo _dadosRequisicao)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(_dadosRequisicao.Url);

                //Adiciona o certificado na requisição
                req.ClientCertificates.Add(_certificado);

                // Only null means GET. An empty string is still sent as a POST with a zero-length
                // body.
                if (_dadosRequisicao.Xml == null)
                {
                    req.Method = "GET";
                    req.Accept = "*/*";
                    return AplicaRequisicao(req);
                }
                req.Method = "POST";
                //Caso tenha Action, é uma requisição SOAP
                if (_dadosRequisicao.Action != null)
                {
                    // Sending a SOAPAction header together with text/xml follows the SOAP 1.1
                    // form.
                    req.Headers.Add("SOAPAction", _dadosRequisicao.Action);
                    req.ContentType = "text/xml;charset=UTF-8";
                    req.Accept = "text/xml";
                }
                else
                {
                    req.ContentType = "application/xml";
                    req.Accept = "*/*";
                }

                using (var stream = req.GetRequestStream())
                {
                    //Converte a string em bytes para passar na requisição
                    var msg = Encoding.UTF8.GetBytes(_dadosRequisicao.Xml);

                    stream.Write(msg, 0, msg.Length);
                    stream.Flush();
                    stream.Close();
                }

                var result = AplicaRequisicao(req);

                req = null;
                _certificado = null;

                return result;
            }
            catch (Exception e)
            {
                // Every failure here, including an HTTP error response body from AplicaRequisicao,
                // reaches the caller as "Erro: " followed by that text.
                throw new Exception("Erro: " + e.Message);
            }
        }
        /// <summary>
        /// Monta requisição e aplica em um httpwebrequet
        /// </summary>
        /// <param name="_request">HttpWebRequest</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private string AplicaRequisicao(HttpWebRequest _request)
        {
            string response = null;
            try
            {
                //Inicia a requisição
                using (var httpResponse = (HttpWebResponse)_request.GetResponse())
                {
                    // StreamReader decodes as UTF-8 unless a BOM says otherwise. The Content-Type
                    // charset is not consulted.
                    using (var reader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        response = reader.ReadToEnd();
                    }

                    httpResponse.Close();
                }
                return response;
            }
            catch (WebException ex)
            {
                // A status such as 500 still has a body, for example a SOAP fault. That body
                // becomes the exception message so the caller can read it.
                if (ex.Response != null)
                {
                    using (Stream Response = ex.Response.GetResponseStream())
                    {
                        StreamReader Reader = new StreamReader(Response);
                        string respostaString = Reader.ReadToEnd();
                        throw new Exception(respostaString);
                    }
                }
                else
                {
                    // Without a response, for example after a DNS, TLS or timeout failure, only
                    // the transport message is passed on.
                    throw new Exception(ex.Message);
                }
            }
        }
    }
}
