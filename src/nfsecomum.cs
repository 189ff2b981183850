// Partes que o integrador compartilha com os seus plugins: a interface que ele chama, o log, a
// assinatura XML, a gravação do retorno da prefeitura e a resposta de operação não implementada.
using System;
using System.IO;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using nfsetipos;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        private const string ARQUIVO = "nfse.log";
        private static readonly object trava = new object();

        // Acrescenta a linha, com data e hora, ao arquivo de log da pasta de trabalho.
        public static void WriteLine(string mensagem)
        {
            lock (trava)
            {
                File.AppendAllText(ARQUIVO, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + mensagem + Environment.NewLine);
            }
        }
    }

    public static class AssinadorXml
    {
        // Assina o documento com a chave do certificado (XML-DSig envelopada, KeyInfo com o
        // certificado). A referência é uri, ou o documento inteiro ("") quando uri é null. A
        // Signature vai para o elemento tagPai, ou, quando tagPai é null, para o pai do elemento
        // tag, ao lado dele.
        public static void AssinaXML(X509Certificate2 certificado, string tag, string uri, string tagPai, ref XmlDocument doc)
        {
            XmlNode elemento = doc.GetElementsByTagName(tag)[0];
            SignedXml signedXml = new SignedXml(doc);
            signedXml.SigningKey = certificado.PrivateKey;
            Reference referencia = new Reference(uri ?? "");
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            referencia.AddTransform(new XmlDsigC14NTransform());
            signedXml.AddReference(referencia);
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificado));
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();
            XmlNode pai = tagPai == null ? elemento.ParentNode : doc.GetElementsByTagName(tagPai)[0];
            pai.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
        }
    }

    public static class GravaXmlPrefeitura
    {
        // Guarda a resposta da prefeitura ao cancelamento na pasta de trabalho.
        public static void GravaXmlPrefeituraCancelamento(string cnpj, string numero, string xml)
        {
            File.WriteAllText("cancelamento_" + cnpj + "_" + numero + ".xml", xml);
        }
    }

    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            string mensagem = "Operação " + operacao + " não implementada para este município";
            Log.WriteLine(mensagem);
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaMensagemRetorno>\n<MensagemRetorno>\n" +
                "<Codigo>99</Codigo>\n<Mensagem>" + mensagem + "</Mensagem>\n<Correcao>Utilize as operações disponíveis para o município</Correcao>\n</MensagemRetorno>\n</ListaMensagemRetorno>\n</" + operacao + "Resposta>";
        }
    }
}
