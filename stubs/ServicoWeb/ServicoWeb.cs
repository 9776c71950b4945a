using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;

namespace ServicoWeb
{
    /// <summary>
    /// Substituto do serviço web remoto, só para testes e exemplos: escuta em 127.0.0.1 por TLS 1.2
    /// com servidor.pfx, pede um certificado de cliente e aceita qualquer um. Devolve com status 200
    /// o subject do certificado do cliente, a linha da requisição, os cabeçalhos e o corpo. Um POST
    /// cujo corpo não é XML bem formado recebe status 500 e um Fault SOAP 1.1 com a mensagem do parser.
    /// </summary>
    public class ServicoWeb
    {
        private readonly X509Certificate2 _certificado;
        private readonly TcpListener _ouvinte;

        public ServicoWeb(string caminhoPfx, string senha, int porta)
        {
            _certificado = new X509Certificate2(caminhoPfx, senha);
            _ouvinte = new TcpListener(IPAddress.Loopback, porta);
        }

        /// <summary>
        /// Porta em que o serviço escuta (útil quando iniciado na porta 0)
        /// </summary>
        public int Porta
        {
            get { return ((IPEndPoint)_ouvinte.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            var porta = args.Length > 0 ? int.Parse(args[0]) : 8443;
            var pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../certificados/servidor.pfx");
            var servico = new ServicoWeb(pfx, "1234", porta);
            servico.Iniciar();
            Console.WriteLine("Escutando em https://localhost:" + servico.Porta + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Iniciar()
        {
            _ouvinte.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var cliente = _ouvinte.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Atender(cliente));
                }
            }) { IsBackground = true }.Start();
        }

        private void Atender(TcpClient cliente)
        {
            using (cliente)
            using (var ssl = new SslStream(cliente.GetStream(), false, (s, c, ch, e) => true))
            {
                try
                {
                    ssl.AuthenticateAsServer(_certificado, true, SslProtocols.Tls12, false);
                    var cabecalho = LerCabecalho(ssl);
                    var linhas = cabecalho.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var tamanho = 0;
                    foreach (var linha in linhas)
                    {
                        if (linha.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            tamanho = int.Parse(linha.Substring(15).Trim());
                        if (linha.StartsWith("Expect:", StringComparison.OrdinalIgnoreCase) && linha.Contains("100-continue"))
                            Escrever(ssl, "HTTP/1.1 100 Continue\r\n\r\n");
                    }
                    var corpo = LerCorpo(ssl, tamanho);
                    var sujeito = ssl.RemoteCertificate == null ? "(nenhum)" : ssl.RemoteCertificate.Subject;

                    if (linhas[0].StartsWith("POST ") && !XmlBemFormado(Encoding.UTF8.GetString(corpo), out var erro))
                    {
                        var fault = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                            + "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><soap:Fault>"
                            + "<faultcode>soap:Client</faultcode><faultstring>" + SecurityElement.Escape(erro) + "</faultstring>"
                            + "</soap:Fault></soap:Body></soap:Envelope>";
                        Responder(ssl, "500 Internal Server Error", "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(fault));
                        return;
                    }

                    var eco = new MemoryStream();
                    var texto = Encoding.UTF8.GetBytes("Certificado: " + sujeito + "\r\n" + cabecalho + "\r\n\r\n");
                    eco.Write(texto, 0, texto.Length);
                    eco.Write(corpo, 0, corpo.Length);
                    Responder(ssl, "200 OK", "text/plain; charset=utf-8", eco.ToArray());
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("ServicoWeb: " + e.Message);
                }
            }
        }

        private static bool XmlBemFormado(string xml, out string erro)
        {
            try
            {
                new XmlDocument().LoadXml(xml);
                erro = null;
                return true;
            }
            catch (XmlException e)
            {
                erro = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Lê até a linha em branco que encerra os cabeçalhos e devolve o que veio antes dela
        /// </summary>
        private static string LerCabecalho(Stream entrada)
        {
            var bytes = new MemoryStream();
            while (true)
            {
                var b = entrada.ReadByte();
                if (b < 0)
                    throw new IOException("Conexão encerrada antes do fim dos cabeçalhos");
                bytes.WriteByte((byte)b);
                var lidos = bytes.GetBuffer();
                var n = (int)bytes.Length;
                if (n >= 4 && lidos[n - 4] == '\r' && lidos[n - 3] == '\n' && lidos[n - 2] == '\r' && lidos[n - 1] == '\n')
                    return Encoding.ASCII.GetString(lidos, 0, n - 4);
            }
        }

        private static byte[] LerCorpo(Stream entrada, int tamanho)
        {
            var corpo = new byte[tamanho];
            var lidos = 0;
            while (lidos < tamanho)
            {
                var n = entrada.Read(corpo, lidos, tamanho - lidos);
                if (n <= 0)
                    throw new IOException("Conexão encerrada antes do fim do corpo");
                lidos += n;
            }
            return corpo;
        }

        private static void Responder(Stream saida, string status, string tipo, byte[] corpo)
        {
            Escrever(saida, "HTTP/1.1 " + status + "\r\nContent-Type: " + tipo + "\r\nContent-Length: " + corpo.Length
                + "\r\nConnection: close\r\n\r\n");
            saida.Write(corpo, 0, corpo.Length);
            saida.Flush();
        }

        private static void Escrever(Stream saida, string texto)
        {
            var bytes = Encoding.ASCII.GetBytes(texto);
            saida.Write(bytes, 0, bytes.Length);
            saida.Flush();
        }
    }
}
