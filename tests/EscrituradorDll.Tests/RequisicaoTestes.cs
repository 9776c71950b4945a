/*
 * Calls each IEscriturador member against the shared ServicoWeb from Ambiente and checks, through
 * Confere, the echo it returns: the client certificate subject, the request line, the headers and
 * the body. The certificate, serial and path variants each get a GET case, a plain XML POST case
 * and a SOAP case. The last three tests check the exception messages for a serial with no matching
 * certificate, a fault from the service and a port with nothing listening.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace EscrituradorDll.Tests
{
    /// <summary>
    /// Cada chamada de IEscriturador contra o serviço substituto, que devolve o que recebeu.
    /// </summary>
    public class RequisicaoTestes
    {
        private const string Xml = "<consulta>Escrituração</consulta>";
        private const string Acao = "urn:Consultar";

        private readonly IEscriturador escriturador = new EscrituradorRequisicao();

        /// <summary>
        /// Confere no eco do serviço o método, os cabeçalhos que Requisicao define, o corpo e o
        /// certificado do cliente. Sem xml é GET; sem action, POST application/xml; com ambos, SOAP.
        /// </summary>
        private static void Confere(string resposta, string xml, string acao)
        {
            // The service writes the client certificate subject as its first line, so this checks
            // that the certificate was really presented in the TLS handshake.
            Assert.StartsWith("Certificado: CN=Cliente de Teste\r\n", resposta);
            if (xml == null)
            {
                Assert.Contains("\r\nGET /servico HTTP/1.1\r\n", resposta);
                Assert.Contains("\r\nAccept: */*\r\n", resposta);
                // A GET carries no body, so no Content-Type header is expected.
                Assert.DoesNotContain("Content-Type", resposta);
                return;
            }
            Assert.Contains("\r\nPOST /servico HTTP/1.1\r\n", resposta);
            // The echo puts the body right after the blank line that ends the headers; Xml has
            // non-ASCII letters, so this match also needs the body sent and read back as UTF-8,
            // the charset the echo declares.
            Assert.EndsWith("\r\n\r\n" + xml, resposta);
            if (acao == null)
            {
                Assert.Contains("\r\nContent-Type: application/xml\r\n", resposta);
                Assert.Contains("\r\nAccept: */*\r\n", resposta);
                Assert.DoesNotContain("SOAPAction", resposta);
            }
            else
            {
                Assert.Contains("\r\nSOAPAction: " + acao + "\r\n", resposta);
                Assert.Contains("\r\nContent-Type: text/xml;charset=UTF-8\r\n", resposta);
                Assert.Contains("\r\nAccept: text/xml\r\n", resposta);
            }
        }

        [Fact]
        public void SolicitarCertificadoXmlAction_EnviaSoap()
        {
            Confere(escriturador.SolicitarCertificadoXmlAction(Ambiente.Certificado, Ambiente.Senha, Ambiente.Url, Xml, Acao), Xml, Acao);
        }

        [Fact]
        public void SolicitarCertificadoXml_EnviaXml()
        {
            Confere(escriturador.SolicitarCertificadoXml(Ambiente.Certificado, Ambiente.Senha, Ambiente.Url, Xml), Xml, null);
        }

        [Fact]
        public void SolicitarCertificado_EnviaGet()
        {
            Confere(escriturador.SolicitarCertificado(Ambiente.Certificado, Ambiente.Senha, Ambiente.Url), null, null);
        }

        [Fact]
        public void SolicitarSerialXmlAction_EnviaSoap()
        {
            Confere(escriturador.SolicitarSerialXmlAction(Ambiente.Serial, Ambiente.Url, Xml, Acao), Xml, Acao);
        }

        [Fact]
        public void SolicitarSerialXml_EnviaXml()
        {
            Confere(escriturador.SolicitarSerialXml(Ambiente.Serial, Ambiente.Url, Xml), Xml, null);
        }

        [Fact]
        public void SolicitarSerial_EnviaGet()
        {
            Confere(escriturador.SolicitarSerial(Ambiente.Serial, Ambiente.Url), null, null);
        }

        [Theory]
        [InlineData(null, null)]
        [InlineData(Xml, null)]
        [InlineData(Xml, Acao)]
        public void SolicitarCaminhoCertificadoXmlAction_EscolheOMetodo(string xml, string acao)
        {
            // The xml and acao pairs run the three shapes Confere knows: null and null gives GET,
            // xml alone gives a plain POST, and both give SOAP.
            Confere(escriturador.SolicitarCaminhoCertificadoXmlAction(Ambiente.Caminho, Ambiente.Senha, Ambiente.Url, xml, acao), xml, acao);
        }

        [Fact]
        public void SerialNaoInstalado_DaProblemasNoCertificado()
        {
            // A serial that matches no available certificate gives this fixed message rather than
            // the "Erro: " prefix of a failed request.
            var erro = Assert.Throws<Exception>(() => escriturador.SolicitarSerial("0A0B0C", Ambiente.Url));

            Assert.Equal("Problemas no certificado digital.", erro.Message);
        }

        [Fact]
        public void XmlMalFormado_DevolveOFaultDoServico()
        {
            // An unclosed element makes ServicoWeb answer 500 with a SOAP Fault, and the exception
            // message carries that fault text after "Erro: ".
            var erro = Assert.Throws<Exception>(() => escriturador.SolicitarCertificadoXml(Ambiente.Certificado, Ambiente.Senha, Ambiente.Url, "<consulta>"));

            Assert.StartsWith("Erro: <?xml", erro.Message);
            Assert.Contains("<faultstring>", erro.Message);
        }

        [Fact]
        public void UrlSemServico_DaErro()
        {
            // Binding to port 0 and stopping at once yields a port that was free a moment ago and
            // now has no listener, so the connection is refused.
            var ouvinte = new TcpListener(IPAddress.Loopback, 0);
            ouvinte.Start();
            var porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
            ouvinte.Stop();

            var erro = Assert.Throws<Exception>(() => escriturador.SolicitarCertificado(Ambiente.Certificado, Ambiente.Senha, "https://localhost:" + porta + "/servico"));

            Assert.StartsWith("Erro: ", erro.Message);
        }
    }
}
