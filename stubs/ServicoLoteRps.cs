// Substituto do serviço LoteRps da prefeitura (DSF), que não se tem aqui: um servidor SOAP
// rpc/encoded em 127.0.0.1 que confere, numera e guarda em memória os lotes recebidos e atende
// enviar, testeEnviar, enviarSincrono, consultarLote e cancelar.
// Uso: stub_dsf.exe porta [caminho] [atraso em segundos para processar os lotes de enviar e testeEnviar]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace stub_dsf
{
    public class ServicoLoteRps
    {
        private const string SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly string[] CABECALHO = { "CodCidade", "CPFCNPJRemetente", "RazaoSocialRemetente", "transacao", "dtInicio", "dtFim", "QtdRPS", "ValorTotalServicos", "ValorTotalDeducoes", "Versao", "MetodoEnvio" };
        private static readonly string[] RPS = { "Assinatura", "InscricaoMunicipalPrestador", "RazaoSocialPrestador", "TipoRPS", "SerieRPS", "NumeroRPS", "DataEmissaoRPS", "SituacaoRPS", "SeriePrestacao", "CPFCNPJTomador", "RazaoSocialTomador", "CodigoAtividade", "AliquotaAtividade", "TipoRecolhimento", "MunicipioPrestacao", "Operacao", "Tributacao", "DDDPrestador", "TelefonePrestador", "DDDTomador", "TelefoneTomador" };
        // Campos do RPS que a consulta do lote devolve em cada ConsultaNFSe.
        private static readonly string[] NOTA = { "InscricaoMunicipalPrestador", "RazaoSocialPrestador", "SerieRPS", "NumeroRPS", "DataEmissaoRPS", "CPFCNPJTomador", "RazaoSocialTomador", "CodigoAtividade", "Tributacao" };

        private class Lote
        {
            public DateTime Pronto;
            public List<Nota> Notas = new List<Nota>();
        }

        private class Nota
        {
            public string Numero;
            public string CodigoVerificacao;
            public XmlElement Rps;
            public bool Cancelada;
        }

        private readonly int atraso;
        private readonly Dictionary<string, Lote> lotes = new Dictionary<string, Lote>();
        private readonly Dictionary<string, Nota> notas = new Dictionary<string, Nota>();
        private readonly Random sorteio = new Random();
        // Os protocolos não são previsíveis: cada execução começa a numerar os lotes num ponto sorteado.
        private readonly int primeiroLote;

        public ServicoLoteRps(int atraso)
        {
            this.atraso = atraso;
            primeiroLote = sorteio.Next(100000, 900000);
        }

        public static void Main(string[] args)
        {
            string caminho = args.Length > 1 ? args[1].TrimEnd('/') : "/WsNFe2/LoteRps.jws";
            ServicoLoteRps servico = new ServicoLoteRps(args.Length > 2 ? Convert.ToInt32(args[2]) : 0);
            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add("http://127.0.0.1:" + Convert.ToInt32(args[0]) + caminho + "/");
            ouvinte.Start();
            Console.WriteLine("LoteRps em http://127.0.0.1:" + args[0] + caminho);
            while (true)
            {
                servico.Atende(ouvinte.GetContext());
            }
        }

        private void Atende(HttpListenerContext contexto)
        {
            string corpo;
            try
            {
                XmlDocument envelope = new XmlDocument();
                envelope.Load(contexto.Request.InputStream);
                XmlNode chamada = envelope.GetElementsByTagName("Body", SOAP)[0].SelectSingleNode("*");
                string resposta = Executa(chamada.LocalName, chamada.SelectSingleNode("*").InnerText);
                Console.WriteLine(chamada.LocalName + ": " + resposta.Substring(0, Math.Min(resposta.Length, 120)));
                corpo = "<ns1:" + chamada.LocalName + "Response xmlns:ns1=\"" + chamada.NamespaceURI + "\"><" + chamada.LocalName +
                    "Return xsi:type=\"xsd:string\">" + SecurityElement.Escape(resposta) + "</" + chamada.LocalName + "Return></ns1:" + chamada.LocalName + "Response>";
            }
            catch (Exception e)
            {
                Console.WriteLine("falha: " + e.Message);
                contexto.Response.StatusCode = 500;
                corpo = "<soapenv:Fault><faultcode>soapenv:Server</faultcode><faultstring>" + SecurityElement.Escape(e.Message) + "</faultstring></soapenv:Fault>";
            }
            byte[] dados = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:soapenv=\"" + SOAP +
                "\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><soapenv:Body>" + corpo + "</soapenv:Body></soapenv:Envelope>");
            contexto.Response.ContentType = "text/xml; charset=utf-8";
            contexto.Response.OutputStream.Write(dados, 0, dados.Length);
            contexto.Response.Close();
        }

        private string Executa(string operacao, string mensagem)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(mensagem);
            switch (operacao)
            {
                case "enviar":
                case "testeEnviar":
                    return RecebeLote(doc, atraso);
                case "enviarSincrono":
                    return RecebeLote(doc, 0);
                case "consultarLote":
                    return ConsultaLote(doc);
                case "cancelar":
                    return Cancela(doc);
            }
            throw new ArgumentException("operação desconhecida: " + operacao);
        }

        private string RecebeLote(XmlDocument doc, int segundos)
        {
            XmlNodeList listaRps = doc.GetElementsByTagName("RPS");
            string falta = Falta(doc.GetElementsByTagName("Cabecalho")[0], CABECALHO);
            foreach (XmlNode rps in listaRps)
            {
                if (falta == null) falta = Falta(rps, RPS);
            }
            if (falta != null) return "ERRO VALIDACAO XSD: cvc-complex-type.2.4.a: " + falta;

            string erro = ConfereAssinatura(doc);
            if (erro == null && Texto(doc, "QtdRPS") != listaRps.Count.ToString())
                erro = Mensagem("Erro", "103", "QtdRPS " + Texto(doc, "QtdRPS") + " difere dos " + listaRps.Count + " RPS do lote");
            if (erro != null) return Retorno("RetornoEnvioLoteRPS", false, "", "<Erros>" + erro + "</Erros>");

            Lote lote = new Lote();
            lote.Pronto = DateTime.Now.AddSeconds(segundos);
            string numeroLote = (primeiroLote + lotes.Count).ToString();
            foreach (XmlElement rps in listaRps)
            {
                Nota nota = new Nota();
                nota.Numero = (notas.Count + 1).ToString();
                nota.CodigoVerificacao = sorteio.Next(0x10000000, int.MaxValue).ToString("X8");
                nota.Rps = rps;
                notas[nota.Numero] = nota;
                lote.Notas.Add(nota);
            }
            lotes[numeroLote] = lote;
            return Retorno("RetornoEnvioLoteRPS", true, "<NumeroLote>" + numeroLote + "</NumeroLote><DataEnvioLote>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataEnvioLote>", "");
        }

        private string ConsultaLote(XmlDocument doc)
        {
            string numeroLote = Texto(doc, "NumeroLote");
            string cabecalho = "<NumeroLote>" + SecurityElement.Escape(numeroLote) + "</NumeroLote>";
            Lote lote;
            if (!lotes.TryGetValue(numeroLote, out lote))
                return Retorno("RetornoConsultaLote", false, cabecalho, "<Erros>" + Mensagem("Erro", "104", "Lote " + numeroLote + " nao encontrado") + "</Erros>");
            if (DateTime.Now < lote.Pronto)
                return Retorno("RetornoConsultaLote", false, cabecalho, "<Alertas>" + Mensagem("Alerta", "203", "Lote nao processado ainda") + "</Alertas>");
            StringBuilder lista = new StringBuilder("<ListaNFSe>");
            foreach (Nota nota in lote.Notas)
            {
                lista.Append("<ConsultaNFSe><NumeroNFe>" + nota.Numero + "</NumeroNFe><CodigoVerificacao>" + nota.CodigoVerificacao + "</CodigoVerificacao>");
                foreach (string campo in NOTA)
                    lista.Append("<" + campo + ">" + SecurityElement.Escape(Texto(nota.Rps, campo)) + "</" + campo + ">");
                lista.Append("<SituacaoNFe>" + (nota.Cancelada ? "C" : "N") + "</SituacaoNFe></ConsultaNFSe>");
            }
            return Retorno("RetornoConsultaLote", true, cabecalho, lista.Append("</ListaNFSe>").ToString());
        }

        private string Cancela(XmlDocument doc)
        {
            string erro = ConfereAssinatura(doc);
            string numero = Texto(doc, "NumeroNota");
            Nota nota;
            notas.TryGetValue(numero, out nota);
            if (erro == null && (nota == null || nota.CodigoVerificacao != Texto(doc, "CodigoVerificacao")))
                erro = Mensagem("Erro", "105", "NFSe " + numero + " nao encontrada para o codigo de verificacao informado");
            if (erro != null) return Retorno("RetornoCancelamentoNFSe", false, "", "<Erros>" + erro + "</Erros>");
            if (nota.Cancelada)
                return Retorno("RetornoCancelamentoNFSe", false, "", "<Alertas>" + Mensagem("Alerta", "206", "NFSe ja cancelada") + "</Alertas>");
            nota.Cancelada = true;
            return Retorno("RetornoCancelamentoNFSe", true, "", "<NotasCanceladas><Nota><NumeroNota>" + numero + "</NumeroNota><CodigoVerificacao>" + nota.CodigoVerificacao + "</CodigoVerificacao></Nota></NotasCanceladas>");
        }

        // Confere a assinatura XML da mensagem; devolve o Erro, ou null quando ela é válida.
        private static string ConfereAssinatura(XmlDocument doc)
        {
            XmlNodeList assinaturas = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (assinaturas.Count == 0) return Mensagem("Erro", "101", "Assinatura digital ausente");
            SignedXml assinado = new SignedXml(doc);
            assinado.LoadXml((XmlElement)assinaturas[0]);
            return assinado.CheckSignature() ? null : Mensagem("Erro", "102", "Assinatura digital invalida");
        }

        // Primeiro elemento obrigatório que falta no nó, descrito, ou null.
        private static string Falta(XmlNode no, string[] obrigatorios)
        {
            foreach (string nome in obrigatorios)
            {
                if (no.SelectSingleNode(nome) == null) return "O elemento " + no.Name + " deve conter " + nome + ".";
            }
            return null;
        }

        private static string Texto(XmlNode no, string nome)
        {
            XmlNode achado = no.SelectSingleNode(".//" + nome);
            return achado == null ? "" : achado.InnerText;
        }

        private static string Mensagem(string tag, string codigo, string descricao)
        {
            return "<" + tag + "><Codigo>" + codigo + "</Codigo><Descricao>" + SecurityElement.Escape(descricao) + "</Descricao></" + tag + ">";
        }

        private static string Retorno(string raiz, bool sucesso, string cabecalho, string corpo)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ns1:" + raiz + " xmlns:ns1=\"http://localhost:8080/WsNFe2/lote\" xmlns:tipos=\"http://localhost:8080/WsNFe2/tp\"><Cabecalho><Sucesso>" +
                (sucesso ? "true" : "false") + "</Sucesso>" + cabecalho + "</Cabecalho>" + corpo + "</ns1:" + raiz + ">";
        }
    }
}
