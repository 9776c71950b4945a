/*
 * Feeds IEscriturador missing, empty or unusable values and expects an Exception whose message
 * names the problem, so no running service is needed.
 */
using System;
using System.IO;
using Xunit;

namespace EscrituradorDll.Tests
{
    /// <summary>
    /// Erros que a biblioteca devolve antes de qualquer requisição, pelas chamadas públicas, como um
    /// cliente COM as faz.
    /// </summary>
    public class ValidacaoTestes
    {
        /// <summary>
        /// No service runs on port 1; each case expects an input error, so the address only has to
        /// be non-empty.
        /// </summary>
        private const string Url = "https://localhost:1/servico";

        private readonly IEscriturador escriturador = new EscrituradorRequisicao();

        /// <summary>
        /// The rows show that an empty string is refused like null, that the password is checked
        /// before the Base64 certificate is read, and that a SOAP call with xml but no action asks
        /// for the action.
        /// </summary>
        public static TheoryData<string, Func<IEscriturador, string>> Validacoes =>
            new TheoryData<string, Func<IEscriturador, string>>
            {
                { "Necessário informar o certificado ou serial", e => e.SolicitarSerial(null, Url) },
                { "Necessário informar a senha do certificado", e => e.SolicitarCertificado("MIIB", null, Url) },
                { "Necessário informar a senha do certificado", e => e.SolicitarCaminhoCertificadoXmlAction("cliente.pfx", "", Url, null, null) },
                { "Necessário informar a Url", e => e.SolicitarCertificado("MIIB", "1234", null) },
                { "Necessário informar a ação", e => e.SolicitarCertificadoXmlAction("MIIB", "1234", Url, "<a/>", null) },
                { "Necessário informar o xml", e => e.SolicitarSerialXml("0A", Url, "") },
            };

        [Theory]
        [MemberData(nameof(Validacoes))]
        public void ValidaParametros_RecusaDadosQueFaltam(string mensagem, Func<IEscriturador, string> chamada)
        {
            var erro = Assert.Throws<Exception>(() => chamada(escriturador));

            Assert.Equal(mensagem, erro.Message);
        }

        [Fact]
        public void Base64QueNaoEhCertificado_DaCertificadoInvalido()
        {
            // This is valid Base64 that does not load as a pfx, so the error comes from loading it
            // and not from the missing-value checks.
            var erro = Assert.Throws<Exception>(() => escriturador.SolicitarCertificado("bmFvIGUgY2VydGlmaWNhZG8=", "1234", Url));

            Assert.StartsWith("Certificado inválido.", erro.Message);
        }

        [Fact]
        public void CaminhoQueNaoExiste_DaErroAoBuscarOCertificado()
        {
            // A fresh Guid name in the temp folder gives a path that does not exist.
            var caminho = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pfx");

            var erro = Assert.Throws<Exception>(() => escriturador.SolicitarCaminhoCertificadoXmlAction(caminho, "1234", Url, null, null));

            Assert.StartsWith("Erro ao buscar o certificado.", erro.Message);
        }
    }
}
