/*
 * Declares the dual COM interface through which clients send a request signed with a client
 * certificate and get the response body as a string; the implementing class validates the
 * arguments and passes them to Requisicao.
 */
using System.Runtime.InteropServices;

namespace EscrituradorDll
{
    /// <summary>
    /// Dual lets callers bind late through IDispatch or early through the vtable.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IEscriturador
    {
        [ComVisible(true)]
        string SolicitarCertificadoXmlAction(
                string certificado,
                string senha,
                string url,
                string xml,
                string action);

        [ComVisible(true)]
        string SolicitarCertificadoXml(
                string certificado,
                string senha,
                string url,
                string xml);

        [ComVisible(true)]
        string SolicitarCertificado(
                string certificado,
                string senha,
                string url);

        [ComVisible(true)]
        string SolicitarSerialXmlAction(
                string serial,
                string url,
                string xml,
                string action);

        /// <summary>
        /// Here the implementation requires only the path, password and url; xml and action may be
        /// empty.
        /// </summary>
        [ComVisible(true)]
        string SolicitarCaminhoCertificadoXmlAction(
                string caminho,
                string senha,
                string url,
                string xml,
                string action);

        [ComVisible(true)]
        string SolicitarSerialXml(
                string serial,
                string url,
                string xml);

        /// <summary>
        /// Without xml the request is sent as a GET.
        /// </summary>
        [ComVisible(true)]
        string SolicitarSerial(string serial,
                string url);
    }
}
