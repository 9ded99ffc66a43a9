// Exemplo: faz a parte do host NFS-e, criando o plug-in e chamando-o só pela interface nfsecomum.IPluginSolucao.
using System;
using System.IO;
using System.Xml.Serialization;

namespace exemplo
{
    public class Program
    {
        /// <summary>
        /// Deserializes the XML file at the given path into T with XmlSerializer; the using block
        /// closes the file stream even when deserialization throws.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (FileStream f = File.OpenRead(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(f);
        }

        /// <summary>
        /// args[0] picks the operation, args[1] names the XML request file and args[2] is an
        /// optional service URL that defaults to an empty string; returns 0 after printing the
        /// response or 1 after printing the usage line.
        /// </summary>
        public static int Main(string[] args)
        {
            nfsecomum.IPluginSolucao plugin = new plugins.plugin_rlz();
            // With no arguments the operation is an empty string, which falls to the default case
            // and exits with 1.
            string operacao = args.Length > 0 ? args[0] : "";
            string url = args.Length > 2 ? args[2] : "";
            string resposta = "";

            switch (operacao)
            {
                case "versao":
                    plugin.Versao(ref resposta);
                    break;
                case "urls":
                    string homologacao = "";
                    plugin.RetornaURLs(ref resposta, ref homologacao);
                    // Both URLs come back through ref parameters and are joined here, so the
                    // output is two lines, production first and then homologation.
                    resposta = "producao: " + resposta + Environment.NewLine + "homologacao: " + homologacao;
                    break;
                case "enviar":
                    plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), url, null, ref resposta);
                    break;
                case "sincrono":
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), url, null, 1, 0, ref resposta);
                    break;
                case "consultarlote":
                    plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(args[1]), url, null, ref resposta);
                    break;
                case "consultarrps":
                    plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(args[1]), url, null, ref resposta);
                    break;
                case "consultarnfse":
                    plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(args[1]), url, null, ref resposta);
                    break;
                case "cancelar":
                    plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(args[1]), url, null, ref resposta);
                    break;
                default:
                    Console.Error.WriteLine("uso: mono exemplo.exe <versao|urls|enviar|sincrono|consultarlote|consultarrps|consultarnfse|cancelar> [arquivo.xml] [url]");
                    return 1;
            }
            // Every recognized operation reaches this line, so the string the plugin left in the
            // ref parameter is printed as it stands, including an empty one.
            Console.WriteLine(resposta);
            return 0;
        }
    }
}
