/*
 * Finds the folder holding stubs by climbing up from the test output folder. It exposes the client
 * pfx in three forms: as a path, as Base64 of its bytes and as its serial number. It also starts
 * one ServicoWeb in the static constructor, so every test shares the same Url.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace EscrituradorDll.Tests
{
    /// <summary>
    /// Certificados feitos por stubs/certificados.sh e o serviço substituto stubs/ServicoWeb,
    /// iniciado uma vez neste processo numa porta livre.
    /// </summary>
    internal static class Ambiente
    {
        public const string Senha = "1234";

        public static readonly string Certificados = Path.Combine(Raiz(), "stubs", "certificados");
        public static readonly string Caminho = Path.Combine(Certificados, "cliente.pfx");
        public static readonly string Certificado = Convert.ToBase64String(File.ReadAllBytes(Caminho));
        public static readonly string Serial = new X509Certificate2(Caminho, Senha).SerialNumber;
        public static readonly string Url;

        static Ambiente()
        {
            // Port 0 lets the system choose a free port; Porta reads the port actually bound, so
            // it is read only after Iniciar has started the listener.
            var servico = new ServicoWeb.ServicoWeb(Path.Combine(Certificados, "servidor.pfx"), Senha, 0);
            servico.Iniciar();
            Url = "https://localhost:" + servico.Porta + "/servico";
        }

        private static string Raiz()
        {
            var pasta = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(pasta, "stubs")))
                pasta = Path.GetDirectoryName(pasta.TrimEnd(Path.DirectorySeparatorChar));
            return pasta;
        }
    }
}
