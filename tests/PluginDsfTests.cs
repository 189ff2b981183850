// Testes do plugin_dsf pela interface IPluginSolucao, como o integrador o chama, contra o
// substituto do serviço LoteRps (stubs/) iniciado em portas livres de 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using nfse_dsf;
using nfsecomum;
using nfsetipos;
using plugins;
using Xunit;

namespace testes
{
    // Um processo do substituto do serviço LoteRps, que imprime uma linha por chamada atendida.
    public class Stub : IDisposable
    {
        /// <summary>
        /// Built from a port that PortaLivre chose and the service path, and passed as the service
        /// URL on every plugin call made against this stub.
        /// </summary>
        public readonly string Url;
        private readonly Process processo;
        /// <summary>
        /// Filled from the output event on another thread, so every read and write of this list
        /// takes a lock on it.
        /// </summary>
        private readonly List<string> linhas = new List<string>();

        /// <summary>
        /// Blocks until the process has printed its first line, or 10 s pass, so no test calls the
        /// stub before that line exists; that line is index 0, and later marks count from it.
        /// </summary>
        public Stub(int atraso)
        {
            int porta = PortaLivre();
            Url = "http://127.0.0.1:" + porta + "/WsNFe2/LoteRps.jws";
            // The exe path is quoted so a BaseDirectory with spaces stays one argument; the port,
            // service path and atraso follow as separate arguments.
            ProcessStartInfo inicio = new ProcessStartInfo("mono", "\"" + PluginDsfTests.Arquivo("stub_dsf.exe") + "\" " + porta + " /WsNFe2/LoteRps.jws " + atraso);
            inicio.UseShellExecute = false;
            inicio.RedirectStandardOutput = true;
            processo = Process.Start(inicio);
            // The handler is attached before BeginOutputReadLine so no line is lost; a null Data
            // marks the end of the stream and is skipped.
            processo.OutputDataReceived += (s, e) => { if (e.Data != null) lock (linhas) linhas.Add(e.Data); };
            processo.BeginOutputReadLine();
            Operacao(0);
        }

        /// <summary>
        /// Binding port 0 lets the OS assign a free loopback port; the listener is stopped at once
        /// so the stub process or an HttpListener can bind that port.
        /// </summary>
        public static int PortaLivre()
        {
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            return porta;
        }

        /// <summary>
        /// Read as a mark before a call, so that Operacao(mark) returns the line printed for that
        /// call and no earlier one.
        /// </summary>
        public int Linhas
        {
            get { lock (linhas) return linhas.Count; }
        }

        // Operação da linha de número marca, esperando por ela até 10 s.
        public string Operacao(int marca)
        {
            // Polls 200 times at 50 ms, about 10 s, returning the text before the first ':' of
            // that line (a line "enviarSincrono:x" gives "enviarSincrono"), or "" if the line
            // never arrives.
            for (int i = 0; i < 200; i++)
            {
                lock (linhas)
                {
                    // The check runs inside the lock and the sleep outside it, so the output
                    // handler can add lines while this waits.
                    if (linhas.Count > marca) return linhas[marca].Split(':')[0];
                }
                Thread.Sleep(50);
            }
            return "";
        }

        public void Dispose()
        {
            // Kills the process outright; nothing else stops it.
            processo.Kill();
        }
    }

    // Um substituto que processa os lotes na hora e outro que os deixa por processar.
    public class Stubs : IDisposable
    {
        /// <summary>
        /// Stubs is the class fixture, so both processes start once and stay running across all
        /// tests of the class. Each test still gets its own working folder.
        /// </summary>
        public readonly Stub Rapido = new Stub(0);
        public readonly Stub Lento = new Stub(600);

        public void Dispose()
        {
            Rapido.Dispose();
            Lento.Dispose();
        }
    }

    // Uma prefeitura que responde a toda operação com o texto dado: as respostas que o substituto não dá.
    public class Prefeitura : IDisposable
    {
        /// <summary>
        /// Uses the same path as Stub, so the plugin sees the same URL shape; only the port
        /// differs.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + Stub.PortaLivre() + "/WsNFe2/LoteRps.jws";
        private readonly HttpListener ouvinte = new HttpListener();

        public Prefeitura(string texto)
        {
            // HttpListener prefixes must end in '/', hence the extra slash.
            ouvinte.Prefixes.Add(Url + "/");
            ouvinte.Start();
            // A background thread, so a listener left open does not keep the test process alive;
            // it answers requests one after another.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // Blocks until a request arrives. Closing the listener in Dispose makes
                        // this throw, and the empty catch ends the thread. Any other exception,
                        // such as a request body that is not XML, ends it too.
                        HttpListenerContext contexto = ouvinte.GetContext();
                        XmlDocument envelope = new XmlDocument();
                        envelope.Load(contexto.Request.InputStream);
                        // The operation is the local name of the first element inside the SOAP
                        // Body. A request whose body element is enviar gets back enviarResponse
                        // wrapping enviarReturn.
                        string operacao = envelope.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].FirstChild.LocalName;
                        // Escape turns texto into character data, so "<html>" travels as
                        // "&lt;html&gt;" and the plugin reads it back as the raw text inside the
                        // Return string.
                        byte[] dados = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><soapenv:Body><ns1:" +
                            operacao + "Response xmlns:ns1=\"http://proces.wsnfe2.dsfnet.com.br\"><" + operacao + "Return xsi:type=\"xsd:string\">" + System.Security.SecurityElement.Escape(texto) + "</" + operacao + "Return></ns1:" + operacao + "Response></soapenv:Body></soapenv:Envelope>");
                        contexto.Response.ContentType = "text/xml; charset=utf-8";
                        contexto.Response.OutputStream.Write(dados, 0, dados.Length);
                        // Close sends the response and frees the context before the loop waits for
                        // the next request.
                        contexto.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Closing the listener unblocks GetContext in the thread with an exception, which ends
            // it.
            ouvinte.Close();
        }
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so the folder, plugin and certificate are fresh
    /// each time; only Stubs is shared. Tests in one class run one after another, which the
    /// process-wide CurrentDirectory change depends on.
    /// </summary>
    public class PluginDsfTests : IClassFixture<Stubs>, IDisposable
    {
        /// <summary>
        /// Also the prefix of every file the tests look for under lotes, for example
        /// lotes/11222333000181.NF.1.
        /// </summary>
        private const string CNPJ = "11222333000181";
        private readonly Stubs stubs;
        /// <summary>
        /// Saved because the constructor changes the process-wide current directory and Dispose
        /// must restore it.
        /// </summary>
        private readonly string anterior = Environment.CurrentDirectory;
        /// <summary>
        /// The GUID in "N" format gives 32 hex digits with no hyphens, so each instance gets a
        /// folder name no other instance uses.
        /// </summary>
        private readonly string pasta = Path.Combine(Path.GetTempPath(), "plugin_dsf_" + Guid.NewGuid().ToString("N"));
        private readonly IPluginSolucao plugin = new plugin_dsf();
        private readonly X509Certificate2 certificado = new X509Certificate2(Arquivo("teste.pfx"), "1234");

        // Cada teste tem a sua pasta de trabalho, com o municipios_dsf.txt.
        public PluginDsfTests(Stubs stubs)
        {
            this.stubs = stubs;
            Directory.CreateDirectory(pasta);
            File.Copy(Arquivo("municipios_dsf.txt"), Path.Combine(pasta, "municipios_dsf.txt"));
            // Set last, so the relative paths the plugin and these tests use (lotes, nfse.log,
            // configurador.txt, cancelamento_*.xml) all resolve inside this test's folder.
            Environment.CurrentDirectory = pasta;
        }

        public void Dispose()
        {
            // Restored before deleting, so the folder being removed is no longer the current
            // directory.
            Environment.CurrentDirectory = anterior;
            // Recursive, so lotes, the log and any configurador.txt go with it.
            Directory.Delete(pasta, true);
        }

        public static string Arquivo(string nome)
        {
            // Uses BaseDirectory, not the current directory, because the constructor switches the
            // current directory to the temp folder.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nome);
        }

        // O lote de dois RPS do exemplo.
        private static BeltaroEnviarLoteRpsEnvio Lote()
        {
            // Reads the file again on each call, so a test may change its copy without affecting
            // other calls.
            using (StreamReader leitor = new StreamReader(Arquivo("EnviarLoteRps.xml")))
            {
                return (BeltaroEnviarLoteRpsEnvio)new XmlSerializer(typeof(BeltaroEnviarLoteRpsEnvio)).Deserialize(leitor);
            }
        }

        private static tcInfDeclaracaoPrestacaoServico Inf(BeltaroEnviarLoteRpsEnvio envio, int i)
        {
            // Index 0 or 1, since the sample lot holds two RPS.
            return envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
        }

        private static tcIdentificacaoPrestador Prestador()
        {
            // Same CNPJ and inscrição municipal that Cancela sends, so all queries refer to the
            // notes the same provider sent.
            return new tcIdentificacaoPrestador { CpfCnpj = new tcCpfCnpj { Item = CNPJ }, InscricaoMunicipal = "123456" };
        }

        /// <summary>
        /// The plugin writes its XML answer into the ref string; passing null as comCertificado
        /// exercises the unsigned path.
        /// </summary>
        private string Envia(BeltaroEnviarLoteRpsEnvio envio, Stub stub, X509Certificate2 comCertificado)
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRps(envio, stub.Url, comCertificado, ref resposta);
            return resposta;
        }

        private string EnviaProtocolo(Stub stub)
        {
            return Valor(Envia(Lote(), stub, certificado), "Protocolo");
        }

        private string ConsultaLote(string protocolo, Stub stub)
        {
            string resposta = "";
            BeltaroConsultarLoteRpsEnvio envio = new BeltaroConsultarLoteRpsEnvio();
            envio.ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio { Prestador = Prestador(), Protocolo = protocolo };
            plugin.BeltaroConsultarLoteRps(envio, stub.Url, certificado, ref resposta);
            return resposta;
        }

        private string ConsultaRps(string numero, Stub stub)
        {
            string resposta = "";
            BeltaroConsultarNfseRpsEnvio envio = new BeltaroConsultarNfseRpsEnvio();
            // Serie "NF" with the given number, matching the NF.<number> keys the plugin writes
            // under lotes.
            envio.ConsultarNfseRpsEnvio = new ConsultarNfseRpsEnvio { Prestador = Prestador(), IdentificacaoRps = new tcIdentificacaoRps { Numero = numero, Serie = "NF", Tipo = 1 } };
            plugin.BeltaroConsultarNfseRps(envio, stub.Url, certificado, ref resposta);
            return resposta;
        }

        private string ConsultaNfse(string numero)
        {
            string resposta = "";
            BeltaroConsultarNfseEnvio envio = new BeltaroConsultarNfseEnvio();
            // Only the initial number of the range is filled, and it always goes to the fast stub.
            envio.ConsultarNfseFaixaEnvio = new ConsultarNfseFaixaEnvio { Prestador = Prestador(), Faixa = new ConsultarNfseFaixaEnvioFaixa { NumeroNfseInicial = numero } };
            plugin.BeltaroConsultarNfse(envio, stubs.Rapido.Url, certificado, ref resposta);
            return resposta;
        }

        private string Cancela(string numero, string url, X509Certificate2 comCertificado)
        {
            string resposta = "";
            BeltaroCancelarNfseEnvio envio = new BeltaroCancelarNfseEnvio();
            envio.CancelarNfseEnvio = new CancelarNfseEnvio { Pedido = new tcPedidoCancelamento { InfPedidoCancelamento = new tcInfPedidoCancelamento {
                IdentificacaoNfse = new tcIdentificacaoNfse { Numero = numero, CpfCnpj = new tcCpfCnpj { Item = CNPJ }, InscricaoMunicipal = "123456", CodigoMunicipio = 3509502 } } } };
            plugin.BeltaroCancelarNfse(envio, url, comCertificado, ref resposta);
            return resposta;
        }

        private static string[] Todos(string xml, string tag)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // GetElementsByTagName matches the qualified name, so an element written with a prefix
            // is not found by its bare name. It returns every match, at any depth and in document
            // order, or an empty array.
            return doc.GetElementsByTagName(tag).Cast<XmlNode>().Select(no => no.InnerText).ToArray();
        }

        private static string Valor(string xml, string tag)
        {
            // Null when the tag is absent, which the tests check with Assert.Null.
            return Todos(xml, tag).FirstOrDefault();
        }

        private static string Raiz(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // LocalName, so a prefix on the root element does not affect the comparison.
            return doc.DocumentElement.LocalName;
        }

        // Números das NFS-e de uma resposta, na ordem dos RPS.
        private static string[] Notas(string resposta)
        {
            // Each note in the response carries two Numero values: the NFS-e number, then the RPS
            // number. Values [n1, "1", n2, "2"] give [n1, n2].
            return Todos(resposta, "Numero").Where((numero, i) => i % 2 == 0).ToArray();
        }

        // Texto de cada elemento tag da última mensagem ReqEnvioLoteRPS que o plugin registrou no log.
        private static string[] Enviado(string tag)
        {
            // LastIndexOf picks the most recent send, so a call must come right after the Envia it
            // checks. With no such message, inicio is -1 and IndexOf throws, which fails the test.
            string log = File.ReadAllText("nfse.log");
            int inicio = log.LastIndexOf("<ns1:ReqEnvioLoteRPS");
            // Adds the closing tag's length so the substring ends after the whole element.
            int fim = log.IndexOf("</ns1:ReqEnvioLoteRPS>", inicio) + "</ns1:ReqEnvioLoteRPS>".Length;
            return Todos(log.Substring(inicio, fim - inicio), tag);
        }

        private static string Sha1(string dados)
        {
            // Bytes come from Encoding.Default, and each byte becomes two lowercase hex digits, 40
            // characters in all.
            return string.Concat(new SHA1CryptoServiceProvider().ComputeHash(Encoding.Default.GetBytes(dados)).Select(b => b.ToString("x2")));
        }

        [Fact]
        public void VersaoERetornaURLs()
        {
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("37", versao);
            Assert.EndsWith("/WsNFe2/LoteRps.jws?wsdl", producao);
            Assert.EndsWith("/WsNFe2/LoteRps.jws?wsdl", homologacao);
        }

        [Fact]
        public void EnviarLoteRps_DevolveOProtocoloEGuardaOArquivoDoProtocolo()
        {
            // The file named CNPJ.protocol under lotes must hold the serie and the number of the
            // lot's first RPS, one per line.
            string resposta = Envia(Lote(), stubs.Rapido, certificado);
            string protocolo = Valor(resposta, "Protocolo");
            Assert.Equal("1", Valor(resposta, "NumeroLote"));
            Assert.NotNull(Valor(resposta, "DataRecebimento"));
            Assert.Equal(new[] { "NF", "1" }, File.ReadAllLines(Path.Combine("lotes", CNPJ + "." + protocolo)));
        }

        [Fact]
        public void ConsultarLoteRps_ProcessadoDevolveAsNotasEGuardaCadaUmaPorRpsEPorNumero()
        {
            // Send, then consult on the same stub. Situacao 4 must come with both notes, and each
            // note is stored under its RPS key (NF.1, NF.2) and under its note number.
            string resposta = ConsultaLote(EnviaProtocolo(stubs.Rapido), stubs.Rapido);
            Assert.Equal("4", Valor(resposta, "Situacao"));
            string[] notas = Notas(resposta);
            Assert.Equal(2, notas.Length);
            Assert.Equal(new[] { "1", "2" }, Todos(resposta, "Numero").Where((numero, i) => i % 2 == 1));
            foreach (string chave in new[] { "NF.1", "NF.2", notas[0], notas[1] })
                Assert.True(File.Exists(Path.Combine("lotes", CNPJ + "." + chave)), chave);
        }

        [Fact]
        public void ConsultarNfseRps_LeANotaGuardadaOuAvisaQueNaoHa()
        {
            // The lot is consulted first, so the note for RPS 2 exists. RPS 9 was never sent, so
            // the answer is code 99 naming the missing key.
            string lote = ConsultaLote(EnviaProtocolo(stubs.Rapido), stubs.Rapido);
            string resposta = ConsultaRps("2", stubs.Rapido);
            Assert.Equal("ConsultarNfseRpsResposta", Raiz(resposta));
            Assert.Equal(Todos(lote, "CodigoVerificacao")[1], Valor(resposta, "CodigoVerificacao"));
            string semNota = ConsultaRps("9", stubs.Rapido);
            Assert.Equal("99", Valor(semNota, "Codigo"));
            Assert.Contains(CNPJ + ".NF.9", Valor(semNota, "Mensagem"));
        }

        [Fact]
        public void ConsultarNfse_AchaANotaPeloNumeroComZerosAEsquerda()
        {
            string lote = ConsultaLote(EnviaProtocolo(stubs.Rapido), stubs.Rapido);
            // The "000" prefix must still find the same note; 987654 was never issued, so the
            // answer is code 99.
            string resposta = ConsultaNfse("000" + Notas(lote)[1]);
            Assert.Equal("ConsultarNfseFaixaResposta", Raiz(resposta));
            Assert.Equal(Todos(lote, "CodigoVerificacao")[1], Valor(resposta, "CodigoVerificacao"));
            Assert.Equal("99", Valor(ConsultaNfse("987654"), "Codigo"));
        }

        [Fact]
        public void CancelarNfse_CancelaEGuardaARespostaDaPrefeitura()
        {
            // The saved file cancelamento_<CNPJ>_<note>.xml must hold Sucesso true.
            string nota = Notas(ConsultaLote(EnviaProtocolo(stubs.Rapido), stubs.Rapido))[0];
            string resposta = Cancela(nota, stubs.Rapido.Url, certificado);
            Assert.Equal(nota, Valor(resposta, "Numero"));
            Assert.Equal("6291", Valor(resposta, "CodigoMunicipio"));
            Assert.NotNull(Valor(resposta, "RetCancelamento"));
            Assert.Equal("true", Valor(File.ReadAllText("cancelamento_" + CNPJ + "_" + nota + ".xml"), "Sucesso"));
        }

        [Fact]
        public void CancelarNfse_JaCanceladaSemAssinaturaESemNotaGuardada()
        {
            string nota = Notas(ConsultaLote(EnviaProtocolo(stubs.Rapido), stubs.Rapido))[1];
            // Without a certificate the request is refused with code 101 and no RetCancelamento.
            string recusada = Cancela(nota, stubs.Rapido.Url, null);
            Assert.Null(Valor(recusada, "RetCancelamento"));
            Assert.Equal("101", Valor(recusada, "Codigo"));
            // Cancelled once for real, so the next call hits a note that is already cancelled.
            // That answer still carries RetCancelamento, and the saved file holds the city's
            // message.
            Cancela(nota, stubs.Rapido.Url, certificado);
            Assert.NotNull(Valor(Cancela(nota, stubs.Rapido.Url, certificado), "RetCancelamento"));
            Assert.Contains("NFSe ja cancelada", File.ReadAllText("cancelamento_" + CNPJ + "_" + nota + ".xml"));
            // Resposta da prefeitura que não é XML, ou sem Sucesso: recusa, nunca RetCancelamento.
            foreach (string texto in new[] { "Servico indisponivel", "<html><body>Erro interno</body></html>" })
                using (Prefeitura prefeitura = new Prefeitura(texto))
                {
                    // The root must still be CancelarNfseResposta, whatever text the city
                    // returned.
                    string resposta = Cancela(nota, prefeitura.Url, certificado);
                    Assert.Equal("CancelarNfseResposta", Raiz(resposta));
                    Assert.Null(Valor(resposta, "RetCancelamento"));
                }
            // Sem a nota na pasta lotes a prefeitura não é chamada: nada ouve nesta URL.
            string semNota = Cancela("555", "http://127.0.0.1:" + Stub.PortaLivre() + "/WsNFe2/LoteRps.jws", certificado);
            // Code 99, with a message naming the file key CNPJ.555.
            Assert.Equal("99", Valor(semNota, "Codigo"));
            Assert.Contains(CNPJ + ".555", Valor(semNota, "Mensagem"));
        }

        [Fact]
        public void EnviarLoteRpsSincrono_RespondeQueNaoEstaImplementado()
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRpsSincrono(Lote(), stubs.Rapido.Url, certificado, 3, 5, ref resposta);
            Assert.Equal("EnviarLoteRpsSincronoResposta", Raiz(resposta));
            Assert.Contains("não implementada", Valor(resposta, "Mensagem"));
        }

        /// <summary>
        /// Takes the line count before sending, then returns the operation name the stub printed
        /// for this send.
        /// </summary>
        private string Metodo(BeltaroEnviarLoteRpsEnvio envio)
        {
            int marca = stubs.Rapido.Linhas;
            Assert.NotNull(Valor(Envia(envio, stubs.Rapido, certificado), "Protocolo"));
            return stubs.Rapido.Operacao(marca);
        }

        [Fact]
        public void EnviarLoteRps_EscolheOMetodoPeloAmbienteEPeloConfigurador()
        {
            BeltaroEnviarLoteRpsEnvio homologacao = Lote();
            // An Ambiente of "h" must pick testeEnviar both before and after configurador.txt asks
            // for the synchronous send.
            homologacao.Ambiente = "h";
            Assert.Equal("enviar", Metodo(Lote()));
            Assert.Equal("testeEnviar", Metodo(homologacao));
            // configurador.txt lines are CNPJ;key;sim.
            File.WriteAllText("configurador.txt", CNPJ + ";envioSincrono;sim\n");
            Assert.Equal("enviarSincrono", Metodo(Lote()));
            Assert.Equal("testeEnviar", Metodo(homologacao));
        }

        [Fact]
        public void EnviarLoteRps_ErroNaConversaoDevolveE99()
        {
            BeltaroEnviarLoteRpsEnvio numeroInvalido = Lote();
            // The number is changed both in the RPS and in its ComplementoServicos entry, so the
            // two still match.
            Inf(numeroInvalido, 1).Rps.IdentificacaoRps.Numero = "A2";
            numeroInvalido.ComplementoServicos[1].IdentificacaoRps.Numero = "A2";
            BeltaroEnviarLoteRpsEnvio semAtividade = Lote();
            // Both activity sources are cleared, so the conversion has no CodigoAtividade.
            Inf(semAtividade, 0).Servico.CodigoTributacaoMunicipio = null;
            Inf(semAtividade, 0).Servico.ItemListaServico = null;
            foreach (BeltaroEnviarLoteRpsEnvio envio in new[] { numeroInvalido, semAtividade })
            {
                string resposta = Envia(envio, stubs.Rapido, certificado);
                Assert.Equal("E99", Valor(resposta, "Codigo"));
                Assert.Equal("Erro na conversão do XML", Valor(resposta, "Mensagem"));
            }
            // For the lot without an activity, Correcao carries the signature error that
            // strAssinatura throws.
            Assert.Contains("Erro na geração da assinatura", Valor(Envia(semAtividade, stubs.Rapido, certificado), "Correcao"));
        }

        [Fact]
        public void EnviarLoteRps_RecusaDaPrefeituraViraListaMensagemRetorno()
        {
            BeltaroEnviarLoteRpsEnvio semRazaoSocial = Lote();
            // A blank name must come back as the city's code 99 message; the message is trimmed
            // before comparing.
            Inf(semRazaoSocial, 1).Tomador.RazaoSocial = " ";
            string xsd = Envia(semRazaoSocial, stubs.Rapido, certificado);
            Assert.Equal("99", Valor(xsd, "Codigo"));
            Assert.Equal("O elemento RPS deve conter RazaoSocialTomador.", Valor(xsd, "Mensagem").Trim());
            // An unsigned send gets code 101 and no Protocolo.
            string semAssinatura = Envia(Lote(), stubs.Rapido, null);
            Assert.Null(Valor(semAssinatura, "Protocolo"));
            Assert.Equal("101", Valor(semAssinatura, "Codigo"));
            using (Prefeitura prefeitura = new Prefeitura("<html><body>Erro interno<br></body></html>"))
            {
                string naoXml = "";
                plugin.BeltaroEnviarLoteRps(Lote(), prefeitura.Url, certificado, ref naoXml);
                Assert.Equal("E99", Valor(naoXml, "Codigo"));
            }
            // None of the failed sends may leave a file under lotes.
            Assert.Empty(Directory.GetFiles("lotes"));
        }

        [Fact]
        public void EnviarLoteRps_RpsSubstitutoLevaONumeroDaNotaSubstituidaGuardada()
        {
            // RPS 1's note is stored, so the substitute carries its number. RPS 7 has no stored
            // note, so it carries "0".
            string nota = Notas(ConsultaLote(EnviaProtocolo(stubs.Rapido), stubs.Rapido))[0];
            BeltaroEnviarLoteRpsEnvio substituto = Lote();
            Inf(substituto, 0).Rps.RpsSubstituido = new tcIdentificacaoRps { Numero = "1", Serie = "NF", Tipo = 1 };
            Inf(substituto, 1).Rps.RpsSubstituido = new tcIdentificacaoRps { Numero = "7", Serie = "NF", Tipo = 1 };
            Assert.NotNull(Valor(Envia(substituto, stubs.Rapido, certificado), "Protocolo"));
            Assert.Equal(new[] { "1", "7" }, Enviado("NumeroRPSSubstituido"));
            Assert.Equal(new[] { nota, "0" }, Enviado("NumeroNFSeSubstituida"));
        }

        [Fact]
        public void Conversao_TributacaoERecolhimento()
        {
            BeltaroEnviarLoteRpsEnvio foraDoMunicipio = Lote();
            // Both RPS are set to another municipality. The first, with ValorIss 0, goes as T and
            // the second as E, and both carry MunicipioPrestacao 7145.
            Inf(foraDoMunicipio, 0).Servico.CodigoMunicipio = 3552205;
            Inf(foraDoMunicipio, 0).Servico.Valores.ValorIss = 0;
            Inf(foraDoMunicipio, 1).Servico.CodigoMunicipio = 3552205;
            BeltaroEnviarLoteRpsEnvio retidoEOptante = Lote();
            // ISS retained gives TipoRecolhimento R; the Simples Nacional option gives Tributacao
            // H and recolhimento A.
            Inf(retidoEOptante, 0).Servico.IssRetido = 1;
            Inf(retidoEOptante, 1).OptanteSimplesNacional = 1;
            BeltaroEnviarLoteRpsEnvio semIss = Lote();
            // With ValorIss and Aliquota both 0, the first RPS goes as C.
            Inf(semIss, 0).Servico.Valores.ValorIss = 0;
            Inf(semIss, 0).Servico.Valores.Aliquota = 0;
            Envia(foraDoMunicipio, stubs.Rapido, certificado);
            Assert.Equal(new[] { "T", "E" }, Enviado("Tributacao"));
            Assert.Equal(new[] { "7145", "7145" }, Enviado("MunicipioPrestacao"));
            Envia(retidoEOptante, stubs.Rapido, certificado);
            Assert.Equal(new[] { "T", "H" }, Enviado("Tributacao"));
            Assert.Equal(new[] { "R", "A" }, Enviado("TipoRecolhimento"));
            Envia(semIss, stubs.Rapido, certificado);
            Assert.Equal(new[] { "C", "T" }, Enviado("Tributacao"));
        }

        [Fact]
        public void Conversao_TelefonesTotaisEAssinaturaDoRps()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote();
            // 100.005 goes into the signature as 000000000010001 (100.01 in cents) and 1.234 as
            // 123. The total 349.26 is 100.01 plus the second RPS's 249.25.
            Inf(envio, 0).Servico.Valores.ValorServicos = 100.005m;
            Inf(envio, 0).Servico.Valores.ValorDeducoes = 1.234m;
            Inf(envio, 1).Servico.Valores.DescontoIncondicionado = 0.5m;
            Inf(envio, 1).Servico.Valores.DescontoCondicionado = 0.25m;
            Assert.NotNull(Valor(Envia(envio, stubs.Rapido, certificado), "Protocolo"));
            Assert.Equal(new[] { "019", "019" }, Enviado("DDDPrestador"));
            Assert.Equal(new[] { "32321000", "32321000" }, Enviado("TelefonePrestador"));
            Assert.Equal(new[] { "019", "019" }, Enviado("DDDTomador"));
            Assert.Equal(new[] { "33334444", "87654321" }, Enviado("TelefoneTomador"));
            Assert.Equal(new[] { "349.26" }, Enviado("ValorTotalServicos"));
            Assert.Equal(new[] { "1.23" }, Enviado("ValorTotalDeducoes"));
            // The signature fields are the inscrição padded to 11, the serie padded to 5, the
            // number to 12, the date as eight digits, then tributação, situação and recolhimento
            // flag, the value and deductions in cents to 15, the activity to 10 and the tomador
            // document to 14.
            Assert.Equal(Sha1("00000123456" + "NF   " + "000000000001" + "20261214" + "T NN" + "000000000010001" + "000000000000123" + "0620910000" + "44555666000199"), Enviado("Assinatura")[0]);
            Assert.Equal(Sha1("00000123456" + "NF   " + "000000000002" + "20261214" + "T NN" + "000000000024925" + "000000000000000" + "0620910000" + "00012345678909"), Enviado("Assinatura")[1]);
            // Um tomador sem telefone num lote em que o outro o tem também leva DDDTomador e TelefoneTomador.
            Inf(envio, 1).Tomador.Contato = null;
            Assert.NotNull(Valor(Envia(envio, stubs.Rapido, certificado), "Protocolo"));
            // When the second tomador has no contact, its DDD and phone go as empty elements.
            Assert.Equal(new[] { "019", "" }, Enviado("DDDTomador"));
            Assert.Equal(new[] { "33334444", "" }, Enviado("TelefoneTomador"));
        }

        [Fact]
        public void StrAssinatura_RecolhimentoRetidoEFaltaDeCampo()
        {
            // CodigoAtividade "123" becomes 0000000123, and a CPFCNPJTomador of "0" becomes 14
            // zeros.
            tpRPS rps = new tpRPS { InscricaoMunicipalPrestador = "9", SerieRPS = tpSerieRPS.NF, NumeroRPS = 42, DataEmissaoRPS = new DateTime(2026, 1, 31),
                Tributacao = tpTributacao.E, SituacaoRPS = tpSituacaoRPS.N, TipoRecolhimento = tpTipoRecolhimento.R, CodigoAtividade = "123", CPFCNPJTomador = "0" };
            plugin_dsf dsf = new plugin_dsf();
            // "E NS" is the tributação E padded to two, situação N, and S for recolhimento R (the
            // lot test with A gives N). 1234.5 gives 000000000123450 and 0.99 gives
            // 000000000000099.
            Assert.Equal(Sha1("00000000009" + "NF   " + "000000000042" + "20260131" + "E NS" + "000000000123450" + "000000000000099" + "0000000123" + "00000000000000"), dsf.strAssinatura(rps, 1234.5m, 0.99m));
            rps.CPFCNPJTomador = null;
            // A null tomador document makes strAssinatura throw.
            Assert.Contains("Erro na geração da assinatura", Assert.ThrowsAny<Exception>(() => dsf.strAssinatura(rps, 1, 0)).Message);
        }

        [Fact]
        public void Conversao_ItensDoServico()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote();
            envio.ComplementoServicos[0].Quantidade = 2;
            envio.ComplementoServicos[0].ValorUnitario = 50;
            envio.ComplementoServicos[0].Servico.Valores.DescontoIncondicionado = 10;
            envio.ComplementoServicos[1].Quantidade = 3;
            envio.ComplementoServicos[1].ValorUnitario = 33.33m;
            envio.ComplementoServicos[1].Servico.Valores.ValorServicos = 100;
            Envia(envio, stubs.Rapido, certificado);
            // By default the first item goes as 1 × 100.00, not the given 2 × 50. The second keeps
            // 3 × 33.33 with total 100, though 3 × 33.33 is 99.99.
            Assert.Equal(new[] { "1", "3" }, Enviado("Quantidade"));
            Assert.Equal(new[] { "100.00", "33.33" }, Enviado("ValorUnitario"));
            Assert.Equal(new[] { "100.00", "100" }, Enviado("ValorTotal"));
            // WriteAllText replaces the file, so only one configurator key is in force at a time.
            File.WriteAllText("configurador.txt", CNPJ + ";NaoEnviaDesconto;sim\n");
            Envia(envio, stubs.Rapido, certificado);
            Assert.Equal(new[] { "1", "1" }, Enviado("Quantidade"));
            // With NaoEnviaDesconto, the first item's 10 of discount comes off: 100.00 becomes
            // 90.00.
            Assert.Equal(new[] { "90.00", "100.00" }, Enviado("ValorUnitario"));
            Assert.Equal(new[] { "90.00", "100.00" }, Enviado("ValorTotal"));
            File.WriteAllText("configurador.txt", CNPJ + ";ValidaQuantidadeValorUnitario;sim\n");
            Envia(envio, stubs.Rapido, certificado);
            Assert.Equal(new[] { "1", "1" }, Enviado("Quantidade"));
            // With ValidaQuantidadeValorUnitario, the second item, whose 3 × 33.33 does not reach
            // 100, goes as 1 × 100.0000.
            Assert.Equal(new[] { "100.00", "100.0000" }, Enviado("ValorUnitario"));
            Assert.Equal(new[] { "100.00", "100" }, Enviado("ValorTotal"));
        }

        [Fact]
        public void ConsultarLoteRps_NaoProcessadoDevolveSituacao2()
        {
            // The slow stub leaves the lot unprocessed. The answer is Situacao 2, and a
            // .semsucesso file under the first RPS key holds the protocol.
            string protocolo = EnviaProtocolo(stubs.Lento);
            string resposta = ConsultaLote(protocolo, stubs.Lento);
            Assert.Equal("2", Valor(resposta, "Situacao"));
            Assert.Equal("Lote nao processado ainda", Valor(resposta, "Mensagem"));
            Assert.Equal(protocolo, File.ReadAllText(Path.Combine("lotes", CNPJ + ".NF.1.semsucesso")).Trim());
            // Consulting by RPS answers with the same message and no Situacao.
            string porRps = ConsultaRps("1", stubs.Lento);
            Assert.Equal("ConsultarNfseRpsResposta", Raiz(porRps));
            Assert.Null(Valor(porRps, "Situacao"));
            Assert.Equal("Lote nao processado ainda", Valor(porRps, "Mensagem"));
        }

        [Fact]
        public void ConsultarLoteRps_RecusadoDevolveSituacao3EConsultarNfseRpsConsultaOLoteDeNovo()
        {
            string protocolo = EnviaProtocolo(stubs.Rapido);
            // The lot was sent to the fast stub but consulted on the slow one, which does not know
            // the protocol, giving Situacao 3 and code 104.
            string recusado = ConsultaLote(protocolo, stubs.Lento);
            Assert.Equal("3", Valor(recusado, "Situacao"));
            Assert.Equal("104", Valor(recusado, "Codigo"));
            Assert.True(File.Exists(Path.Combine("lotes", CNPJ + ".NF.1.semsucesso")));
            // The RPS query on the fast stub must return both notes of the lot and store NF.2,
            // which the single RPS asked for alone would not produce.
            string resposta = ConsultaRps("1", stubs.Rapido);
            Assert.Equal("ConsultarNfseRpsResposta", Raiz(resposta));
            Assert.Equal(2, Notas(resposta).Length);
            Assert.True(File.Exists(Path.Combine("lotes", CNPJ + ".NF.2")));
            // Protocolo que a prefeitura não conhece e que este plugin não enviou.
            string desconhecido = ConsultaLote("12", stubs.Rapido);
            Assert.Equal("3", Valor(desconhecido, "Situacao"));
            Assert.Equal("104", Valor(desconhecido, "Codigo"));
        }
    }
}
