using System;
using System.Reflection;
using EscrituradorDll;

namespace Exemplo
{
    /// <summary>
    /// Faz o papel do cliente COM: cria EscrituradorRequisicao, chama pelo nome o membro de
    /// IEscriturador dado no primeiro argumento com os demais argumentos em ordem (os que faltam no
    /// fim vão como null) e imprime o texto devolvido ou a mensagem da exceção.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var metodo = args.Length > 0 ? typeof(IEscriturador).GetMethod(args[0]) : null;
            if (metodo == null)
            {
                Console.WriteLine("Uso: Exemplo.exe <membro de IEscriturador> [argumentos...]");
                return 1;
            }

            var parametros = new object[metodo.GetParameters().Length];
            Array.Copy(args, 1, parametros, 0, Math.Min(args.Length - 1, parametros.Length));
            try
            {
                Console.WriteLine(metodo.Invoke(new EscrituradorRequisicao(), parametros));
                return 0;
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException.Message);
                return 1;
            }
        }
    }
}
