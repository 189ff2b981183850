// Exemplo do papel do integrador, que não está aqui: lê a requisição (o XML do envelope), cria o
// plugin pela interface IPluginSolucao, carrega o certificado PFX quando dado, chama a operação
// com a URL dada e imprime a resposta. A pasta de trabalho é a pasta atual.
// Uso: exemplo.exe operacao [requisicao.xml url [certificado.pfx senha]]
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using plugins;

namespace exemplo
{
    public class Programa
    {
        /// <summary>
        /// Picks the operation from args[0]. Versao and RetornaURLs are handled before any argument
        /// count is checked. Every other operation needs at least the request file in args[1] and
        /// the URL in args[2]; a missing argument or an unknown name prints the usage text and
        /// returns 1. Otherwise whatever the plugin leaves in the ref string resposta is printed,
        /// and the exit code is 0.
        /// </summary>
        public static int Main(string[] args)
        {
            // Only members of IPluginSolucao are called below, so using another implementation of
            // that interface changes just this line.
            IPluginSolucao plugin = new plugin_dsf();
            string resposta = "";
            string operacao = args.Length > 0 ? args[0] : "";
            if (operacao == "Versao")
            {
                plugin.Versao(ref resposta);
            }
            else if (operacao == "RetornaURLs")
            {
                string homologacao = "";
                plugin.RetornaURLs(ref resposta, ref homologacao);
                // Joins both addresses so the single WriteLine at the end prints them on two
                // lines: producao "a" and homologacao "b" become "producao: a", a newline, then
                // "homologacao: b".
                resposta = "producao: " + resposta + "\nhomologacao: " + homologacao;
            }
            else if (args.Length >= 3)
            {
                string url = args[2];
                // With a fourth argument the PFX file is loaded, using the fifth as its password
                // or an empty string when there is no fifth. With exactly three arguments the
                // plugin receives null instead of a certificate.
                X509Certificate2 certificado = args.Length > 3 ? new X509Certificate2(args[3], args.Length > 4 ? args[4] : "") : null;
                switch (operacao)
                {
                    case "EnviarLoteRps":
                        plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
                        break;
                    case "EnviarLoteRpsSincrono":
                        // The literals 3 and 5 go to the interface's tentativas and intervalo
                        // parameters.
                        plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, 3, 5, ref resposta);
                        break;
                    case "ConsultarLoteRps":
                        plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
                        break;
                    case "ConsultarNfseRps":
                        plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), url, certificado, ref resposta);
                        break;
                    case "ConsultarNfse":
                        plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), url, certificado, ref resposta);
                        break;
                    case "CancelarNfse":
                        plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), url, certificado, ref resposta);
                        break;
                    default:
                        return Uso();
                }
            }
            else
            {
                return Uso();
            }
            Console.WriteLine(resposta);
            return 0;
        }

        private static int Uso()
        {
            Console.Error.WriteLine("Uso: exemplo.exe Versao | RetornaURLs | EnviarLoteRps | EnviarLoteRpsSincrono | ConsultarLoteRps | ConsultarNfseRps | ConsultarNfse | CancelarNfse requisicao.xml url [certificado.pfx senha]");
            return 1;
        }

        /// <summary>
        /// Reads the whole file as one T through an XmlSerializer built for that type. A root
        /// element whose name or namespace differs from T's XmlRoot makes Deserialize throw
        /// InvalidOperationException, which nothing here catches. The using block closes the file
        /// before the object reaches Main.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }
    }
}
