using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Text;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.Security;
using System.Security;
using System.Text.RegularExpressions;
using nfsetipos;
using proxy_dsf;
using nfse_dsf;
using nfsecomum;
using Funcoes;


namespace plugins
{
    /// <summary>
    /// Implements IPluginSolucao. Each public Beltaro operation receives the request, the endpoint
    /// URL and the certificate, and hands its ABRASF answer back through ref resposta rather than a
    /// return value, so callers read the result from that argument, error answers included.
    /// </summary>
    public class plugin_dsf : IPluginSolucao
    {
        // constantes da classe
        private const string VERSAONOVA = "37";
        private const string VERSAO = "v37 15/03/2024";
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        // variaveis de apoio do plugin
       private string sXmlPrefeitura = "";
       /// <summary>
       /// Set to each NumeroNFe while a lote query writes its cached files, and to the request's
       /// NFS-e number in the cancel path, where the city XML is stored only when this value is
       /// non-empty.
       /// </summary>
       private string sNumeroNota = "";
    
        /// <summary>
        /// Reports the plug-in version through the ref argument; VERSAONOVA holds only the number,
        /// without the extra text that VERSAO carries for the log.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }
    
        /// <summary>
        /// Gives the caller the production and homologation endpoints; the operations below receive
        /// whichever one the caller picks as their url argument and assign it to the proxy.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "http://issdigital.MUNICIPIO.UF.gov.br/WsNFe2/LoteRps.jws?wsdl";
            homologacao = "http://203.0.113.78/WsNFe2/LoteRps.jws?wsdl";
        }
    
        /// <summary>
        /// Has the shape of a RemoteCertificateValidationCallback: it logs the server certificate's
        /// subject and accepts it only when the TLS stack reported no SslPolicyErrors.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
    	    Log.WriteLine("Validando certificado: "+certificate.GetName());
    		return(sslPolicyErrors == SslPolicyErrors.None);
    	}
    
        /// <summary>
        /// Converts, serializes, signs and posts one lote, then maps the city's reply to
        /// EnviarLoteRpsResposta. On acceptance it returns the caller's own NumeroLote, the city's
        /// DataEnvioLote as DataRecebimento and the city's NumeroLote as Protocolo, and it records
        /// the protocol file that the lote query needs later. The lote's CNPJ selects the
        /// configurator options for synchronous sending, timeout and TLS.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_dsf BeltaroEnviarLoteRps " + VERSAO);
            string AssinaturaTags="";
            // verificar envio Sincrono ou não
            string cnpjConfigurador_envioSincrono = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item,"envioSincrono");
            
            // TRATAMENTOS DO TAGS DESTINADAS A PREFEITURA
            ReqEnvioLoteRPS loteDSF = null;
            // Conversion runs before any XML or network work. A request the converter rejects,
            // such as a non-numeric RPS number or InscricaoMunicipal reaching Convert.ToInt32, or
            // the wrapped error from strAssinatura, ends here with an E99 answer, and nothing is
            // sent.
            try
            {
            	loteDSF = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio,envio, ref AssinaturaTags);
            } 
            catch (Exception e)
            {     
                Log.WriteLine("Erro ao converter o envio do plugin: " + e.ToString());
                // SecurityElement.Escape turns <, >, &, quotes and apostrophes into entities, so
                // the exception text cannot break the XML answer it is embedded in.
                resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro na conversão do XML</Mensagem><Correcao>" + SecurityElement.Escape(e.Message) + "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                return;
            }
            
            // SERIALIZA A ENTRADA
            // construindo XMLEnvio: inicio 
            Stream Dados = new MemoryStream(512000);
            // Serializing to a Stream produces UTF-8 with a bare <?xml version="1.0"?>
            // declaration; the replace further down that adds encoding="UTF-8" depends on that
            // exact form. The 512000 given to MemoryStream is only its starting capacity.
            System.Xml.Serialization.XmlSerializer xsDados = new System.Xml.Serialization.XmlSerializer(typeof(ReqEnvioLoteRPS));
            xsDados.Serialize(Dados, loteDSF);
            // Serialize leaves the position at the end of the stream; without rewinding, the Read
            // below would copy nothing and XMLEnvio would be empty.
            Dados.Seek(0, SeekOrigin.Begin);
            byte[] bMsg = new byte[Dados.Length];
            Dados.Read(bMsg, 0, (int)Dados.Length);
            string XMLEnvio = System.Text.Encoding.UTF8.GetString(bMsg);
            
            // TRATAMENTOS Das tAGS
            XMLEnvio = XMLEnvio.Replace("<Cabecalho xmlns=\"\">", "<Cabecalho>")
                   .Replace(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "")
                   .Replace("xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" ", "")
      				.Replace("xmlns=\"http://localhost:8080/WsNFe2/lote\"", "");            
            // The serializer writes ReqEnvioLoteRPS unprefixed in the lote namespace. The chain
            // above removes the xmlns attributes it emitted. This chain renames the root to
            // ns1:ReqEnvioLoteRPS with the ns1, tipos and xsi declarations and the schemaLocation,
            // deletes any xmlns="" left on children so they sit in no namespace, and adds the
            // encoding to the declaration.
            XMLEnvio = XMLEnvio.Replace("<ReqEnvioLoteRPS", "<ns1:ReqEnvioLoteRPS xmlns:ns1=\"http://localhost:8080/WsNFe2/lote\" xmlns:tipos=\"http://localhost:8080/WsNFe2/tp\"  xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://localhost:8080/WsNFe2/lote http://localhost:8080/WsNFe2/xsd/ReqEnvioLoteRPS.xsd\"")
                       .Replace("</ReqEnvioLoteRPS>", "</ns1:ReqEnvioLoteRPS>")
                       .Replace(" xmlns=\"\"", "")
                       .Replace("<?xml version=\"1.0\"?>", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                       
            // These fields are forced into each RPS whose serialization omitted them, because the
            // city schema requires them. Each insertion depends on its anchor tag being present,
            // and the TelefoneTomador insertion also depends on the DDDTomador insertion before
            // it.
            if (!XMLEnvio.Contains("<transacao>"))XMLEnvio = XMLEnvio.Replace("</RazaoSocialRemetente>","</RazaoSocialRemetente>\n    <transacao>true</transacao>");
            // The negative lookahead skips any TelefonePrestador already followed by DDDTomador,
            // with \s* allowing whitespace between the tags, so an RPS that serialized its own
            // DDDTomador is left alone. Example:
            // <TelefonePrestador>x</TelefonePrestador><RazaoSocialTomador> gains an empty
            // DDDTomador between the two tags, which the next regex then follows with an empty
            // TelefoneTomador.
            XMLEnvio = Regex.Replace(XMLEnvio, "</TelefonePrestador>(?!\\s*<DDDTomador)", "</TelefonePrestador>\n      <DDDTomador></DDDTomador>");
            XMLEnvio = Regex.Replace(XMLEnvio, "</DDDTomador>(?!\\s*<TelefoneTomador)", "</DDDTomador>\n      <TelefoneTomador></TelefoneTomador>");                   
            Log.WriteLine("ENVIO convertido\r\n" + XMLEnvio);
            // construindo XMLEnvio: fim
            
            
            // assinando XMLEnvio: inicio
            XmlDocument pDoc = new XmlDocument();
            // Parsing and signing sit outside any try, so an exception here propagates to the
            // caller and resposta keeps whatever value it had.
            pDoc.LoadXml(XMLEnvio);
            // Without a certificate the lote goes out unsigned. AssinaXML receives the element
            // name Lote and works on pDoc through the ref argument.
            if (certificado != null)
            {
                Log.WriteLine("certificado versao:" + certificado.Version);
                Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
                
                AssinadorXml.AssinaXML(certificado, "Lote", null,null, ref pDoc);
            }
            // OuterXml re-serializes the signed tree. XmlDocument discards insignificant
            // whitespace on load by default, so the newlines inserted by the replaces above are
            // not part of what is sent.
            XMLEnvio = pDoc.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + XMLEnvio);
            // assinando XMLEnvio: fim
    
            // enviando XMLEnvio assinado para WebService: inicio
            LoteRpsService ws = new LoteRpsService();
            ws.Url = url;
    
            // Timeout is configured in seconds and multiplied into milliseconds, so a configured
            // 180 gives ws.Timeout 180000. Values of 100 or less, and text that TryParse rejects,
            // leave the proxy's default timeout in place.
            string cnpjConfigurador_Timeout = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item,"Timeout").Trim();
            int iConfiguraTimeout = 0;
            if (Int32.TryParse(cnpjConfigurador_Timeout, out iConfiguraTimeout))
            {
                if (iConfiguraTimeout > 100)
                {
                    ws.Timeout = iConfiguraTimeout * 1000;
                    Log.WriteLine("Timeout alterado para: " + ws.Timeout );
                }
            }
            // - INICIO - Desativa o protocolo de segurança conforme constata na configurador
            string cnpjConfigurador_DesativaProtocolo = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "DesativaProtocolo");
            // With DesativaProtocolo equal to sim nothing is changed; any other value turns off
            // Expect: 100-continue and restricts ServicePointManager to TLS 1.2. Both settings are
            // static, so they also apply to later web requests from other code in the same
            // process.
            if (cnpjConfigurador_DesativaProtocolo.Equals("sim")) 
            {
                Log.WriteLine("Protocolo Desativado");
            }
            else
            {
                System.Net.ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            }

            // - FIM - Desativa o protocolo de segurança conforme constata na configurador


            if (url.StartsWith("https"))
            {
                // Only https endpoints get the certificate attached for client authentication;
                // plain http requests carry none.
                ws.ClientCertificates.Add(certificado);
            }
            
            // Homologation (Ambiente h) always goes to testeEnviar, whatever envioSincrono says.
            // Outside it, envioSincrono exactly equal to sim selects enviarSincrono, and any other
            // value selects enviar.
            string r = "";

                // Envio Sincrono ou não
            if (envio.Ambiente == "h")
            {
                r = ws.testeEnviar(XMLEnvio);
            }
            else if(cnpjConfigurador_envioSincrono.Equals("sim"))
            {
                r = ws.enviarSincrono(XMLEnvio);
            }
            else
            {
                r = ws.enviar(XMLEnvio);
            }
            Log.WriteLine("RESPOSTA (ambiente = " + envio.Ambiente + ") \r\n" + r);
            // StreamWriter does not create directories, so lotes has to exist before GravaDados
            // writes the protocol file further down.
            if (!Directory.Exists("lotes")) Directory.CreateDirectory("lotes");
            // enviando XMLEnvio assinado para WebService: fim  
    	    
            if (r.Contains("ERRO VALIDACAO XSD"))
            {
                // A validation failure arrives as plain text containing ERRO VALIDACAO XSD rather
                // than XML, so it is detected by substring before any parsing and reformatted by
                // MontaRespostaErro.
                resposta = MontaRespostaErro(r, "EnviarLoteRps");   
            }
            
            else
            {
                XmlDocument XmlMensagem = new XmlDocument();
                
                //Coleta do XML retornado pela Prefeitura
                XmlNodeList xnNumeroLote = null;
                XmlNodeList xnSuceso = null;
                XmlNodeList xnData = null;
                XmlNodeList xnErro = null;
                
                try
                {
                    // The reply is parsed twice, into pDoc and XmlMensagem; a parse failure in
                    // either sends control to the catch below, which answers E99 with the parser
                    // message.
                    pDoc.LoadXml(r);
                    XmlMensagem.LoadXml(r);
                    // GetElementsByTagName with namespace "*" matches on local name in any
                    // namespace, so ns1 or other prefixes in the city reply do not affect these
                    // lookups.
                    xnNumeroLote = XmlMensagem.GetElementsByTagName("NumeroLote", "*");	
                    xnSuceso = XmlMensagem.GetElementsByTagName("Sucesso", "*");
                    xnData = XmlMensagem.GetElementsByTagName("DataEnvioLote", "*");
                    xnErro = XmlMensagem.GetElementsByTagName("Erros", "*");
    
                    
                    // Success path. The caller's NumeroLote is echoed, while the city's NumeroLote
                    // becomes Protocolo. For example, a caller lote 15 that the city files as 456
                    // answers NumeroLote 15 and Protocolo 456, and BeltaroConsultarLoteRps later
                    // sends that 456 back as NumeroLote.
                    if (xnSuceso != null && xnSuceso[0].InnerText.ToLower().Equals("true"))
                    {
                        if(xnNumeroLote != null && xnNumeroLote.Count > 0)
                        {
                            resposta = 
                            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<NumeroLote>"+
                            envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote +
                            "</NumeroLote>\n<DataRecebimento>"+xnData[0].InnerText+"</DataRecebimento>\n<Protocolo>"+
                            xnNumeroLote[0].InnerText+
                            "</Protocolo>\n</EnviarLoteRpsResposta>";
                            
                            if (!Directory.Exists("lotes")) Directory.CreateDirectory("lotes");
                            // The protocol file cnpj.protocolo stores the series and RPS number of
                            // the first RPS only. BeltaroConsultarLoteRps reads it back to build
                            // the ".semsucesso" key.
                            string chavedsf = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + xnNumeroLote[0].InnerText;
                            // With CNPJ 123 and protocol 456 this writes lotes/123.456, holding NF
                            // on its first line and the first RPS number on its second. An
                            // existing file of that name is overwritten.
                            GravaDados("NF", envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero, chavedsf);
                        }
                        else
                        {
                            // Sucesso is true but no lote number came back, so the errors are
                            // reported instead. When no Erros element exists either,
                            // ConverteListaMensagemRetorno visits nothing and the list is empty.
                            r = "";                        
                            ConverteListaMensagemRetorno(xnErro, false, false, out r);
                            resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaMensagemRetorno>" + r + "</ListaMensagemRetorno>\n</EnviarLoteRpsResposta>";
                        }
                    }
                    else if (xnErro != null && xnErro[0].ChildNodes.Count > 0)
                    {
                        // Reached when Sucesso is not true and the first Erros element has
                        // children; the same error-list format as above is returned.
                        r = "";                        
                        ConverteListaMensagemRetorno(xnErro, false, false, out r);
                        resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaMensagemRetorno>" + r + "</ListaMensagemRetorno>\n</EnviarLoteRpsResposta>";
                    }
                    
                    else
                    {
                        // A reply that is neither marked successful nor carries errors still
                        // counts as accepted when it has a NumeroLote, and gets the same protocol
                        // file and answer as the success path. With no NumeroLote, the fixed code
                        // 100 answer is returned.
                        if(xnNumeroLote != null && xnNumeroLote.Count > 0)
                        {
                            string chavedsf = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + xnNumeroLote[0].InnerText;
                            GravaDados("NF", envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero, chavedsf);
                        
                            resposta = 
                            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<NumeroLote>"+
                            envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote +
                            "</NumeroLote>\n<DataRecebimento>"+xnData[0].InnerText+"</DataRecebimento>\n<Protocolo>"+
                            xnNumeroLote[0].InnerText+
                            "</Protocolo>\n</EnviarLoteRpsResposta>";
                        }
                        else
                            resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaMensagemRetorno><MensagemRetorno><Codigo>100</Codigo><Mensagem>Sem mensagem de retorno</Mensagem><Correcao>Verficar erro encontrado!</Correcao></MensagemRetorno></ListaMensagemRetorno>\n</EnviarLoteRpsResposta>";
                    }
                } catch (Exception e)
                {                
                    // Any exception in the parsing and mapping above, including a failure to write
                    // the protocol file, becomes an E99 answer carrying the escaped message.
                    Log.WriteLine("Nota com erro 2: catch: " + e.Message);
                    resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Verficiar Log do integrador para identificar erro</Mensagem><Correcao>" + SecurityElement.Escape(e.Message) + "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
            }
        }
        
        /// <summary>
        /// Asks the city for the result of a lote and caches what comes back. On failure it answers
        /// Situacao 3, or 2 while the city reports the lote as not yet processed, and leaves a
        /// .semsucesso marker for BeltaroConsultarNfseRps. On success it answers Situacao 4 with
        /// one CompNfse per ConsultaNFSe and writes each note to two files that the NFS-e queries
        /// and the cancellation read later.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_dsf BeltaroConsultarLoteRps " + VERSAO);

    		string codMunicipio = "";
			string codSIAFI = "";
			// CodCidade comes from the configured CodigoIBGE_Prestador, translated to SIAFI by
			// Municipio.Pesquisa. A blank option leaves CodCidade empty, and a non-numeric one
			// makes Convert.ToInt32 throw out of this method.
			codMunicipio = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "CodigoIBGE_Prestador");
			Log.WriteLine("codMunicipio:"+ codMunicipio);
			if(!codMunicipio.Trim().Equals(""))
				codSIAFI = Municipio.Pesquisa(Convert.ToInt32(codMunicipio));
			Log.WriteLine("codSIAFI:"+ codSIAFI);
            // gera o texto de envio
            string XMLEnvio =
            "<ns1:ReqConsultaLote xmlns:ns1=\"http://localhost:8080/WsNFe2/lote\" xmlns:tipos=\"http://localhost:8080/WsNFe2/tp\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://localhost:8080/WsNFe2/lote http://localhost:8080/WsNFe2/xsd/ReqConsultaLote.xsd\">\n" +
             "<Cabecalho>\n" +
              "<CodCidade>"+codSIAFI+"</CodCidade>\n" +
              "<CPFCNPJRemetente>"+cnpj_Remetente(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item)+"</CPFCNPJRemetente>\n" +
              "<Versao>1</Versao>\n" +
              "<NumeroLote>"+envio.ConsultarLoteRpsEnvio.Protocolo+"</NumeroLote>\n" +
             "</Cabecalho>\n" +
            "</ns1:ReqConsultaLote>";
            // Unlike sending and cancelling, this request is built as text and sent unsigned. Its
            // NumeroLote is envio.Protocolo, which is the city's lote number that
            // BeltaroEnviarLoteRps returned as Protocolo.
            Log.WriteLine("ENVIO convertido\r\n" + XMLEnvio);

            // enviando XMLEnvio para WebService: inicio
            LoteRpsService ws = new LoteRpsService();
            ws.Url = url;
            // - INICIO - Desativa o protocolo de segurança conforme constata na configurador
            string cnpjConfigurador_DesativaProtocolo = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "DesativaProtocolo");
            // Same switch as when sending, looked up for the prestador's CNPJ; the static TLS
            // settings it touches stay in effect after this call.
            if (cnpjConfigurador_DesativaProtocolo.Equals("sim")) 
            {
                Log.WriteLine("Protocolo Desativado");
            }
            else
            {
                System.Net.ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            }
            // - FIM - Desativa o protocolo de segurança conforme constata na configurador

            if (url.StartsWith("https"))
            {
                ws.ClientCertificates.Add(certificado);
            }
            
            string r = ws.consultarLote(XMLEnvio);
            Log.WriteLine("RESPOSTA\r\n" + r);
            XmlDocument rDoc = new XmlDocument();
            
            	try 
            	{
               		rDoc.LoadXml(r);
            	} catch (Exception e2) 
            	{
                	Log.WriteLine("Tentativa de acerto do ERRO: " + e2);
                	// Attempts a repair only for a failure response whose Descricao element was
                	// cut off. It closes the open tags and parses again. Any parse failure left
                	// answers E98.
                	if(r.Contains("<Sucesso>false")&&r.Contains("<Descricao>")&&!r.Contains("</Descricao>"))
                	{
                		// completa as tags não fechadas da resposta truncada
                		r = r + "</Descricao></Erro></Erros></ns1:RetornoConsultaLote>";
                		Log.WriteLine("RESPOSTA corrigida \r\n" + r);
                	}
                	try 
                	{
                		// Second parse, on the repaired text, or on the unchanged text when the
                		// repair condition did not match. If it fails again, the answer is
                		// Situacao 3 with E98.
                		rDoc.LoadXml(r);
                	} catch (Exception)
                	{
                		Log.WriteLine("ERRO: " + e2);
                		resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<Situacao>3</Situacao>\n<ListaMensagemRetorno>\n<MensagemRetorno>\n<Codigo>E98</Codigo>\n<Mensagem>XML mão formado retornado pela prefeitura</Mensagem>\n</MensagemRetorno>\n</ListaMensagemRetorno>\n</ConsultarLoteRpsResposta>";
                		return;
                	}
            	}	

            // All lookups match local names in any namespace. Erros and Alertas are the containers
            // passed to ConverteListaMensagemRetorno; Erro and Alerta are only counted to decide
            // whether there is anything to convert.
            XmlNodeList xnErrosLoteRps = rDoc.GetElementsByTagName("Erros", "*");
            XmlNodeList xnErroLoteRps = rDoc.GetElementsByTagName("Erro", "*");
            XmlNodeList xnAlertasLoteRps = rDoc.GetElementsByTagName("Alertas", "*");
            XmlNodeList xnAlertaLoteRps = rDoc.GetElementsByTagName("Alerta", "*");
            XmlNodeList xnSuceso = rDoc.GetElementsByTagName("Sucesso", "*");            
            XmlNodeList xnData = rDoc.GetElementsByTagName("DataEnvioLote", "*");
            XmlNodeList xnCodigos = rDoc.GetElementsByTagName("Codigo", "*");
            string msgErros = "";
    	    string msgAlertas = "";
            string codSituacao = "3";
            bool sucessoXML = false;
            
            // XmlNodeList's indexer returns null past the end instead of throwing, so a reply
            // without Sucesso just leaves sucessoXML false.
            if (xnSuceso[0] != null)
            {
                sucessoXML = xnSuceso[0].InnerText.ToLower().Equals("true");
            }
            
            // Failure path. codSituacao starts at 3 and drops to 2 only when an alert says the
            // lote was not processed yet. Example: an Alerta reading Lote nao processado ainda is
            // lower-cased, matches, and the answer carries Situacao 2 with that alert as a
            // MensagemRetorno.
            if (!sucessoXML)
            {
                Log.WriteLine("Sem Sucesso!");
                if (xnAlertaLoteRps != null && xnAlertaLoteRps.Count > 0)
                {
                    Log.WriteLine("alerta!");
                    // alertas=true makes the converter look for Alerta children inside each
                    // Alertas element; retCancelamento=false keeps codes 1474 and 1475 as the city
                    // sent them.
                    ConverteListaMensagemRetorno(xnAlertasLoteRps, true, false, out msgAlertas);
                    if (msgAlertas.ToLower().Contains("lote nao processado ainda"))
                        codSituacao = "2";                    
                }

                if (xnErroLoteRps != null && xnErroLoteRps.Count > 0)
                {
                    Log.WriteLine("Sem erro!");
                    ConverteListaMensagemRetorno(xnErrosLoteRps, false, false, out msgErros);
                }    
                
                // Errors come before alerts; if neither list had entries, ListaMensagemRetorno is
                // sent empty with Situacao 3.
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<Situacao>" +
                codSituacao + "</Situacao>\n<ListaMensagemRetorno>\n" +
                msgErros + msgAlertas +
                "</ListaMensagemRetorno>\n</ConsultarLoteRpsResposta>";
                
                //Salva o protocolo pela serie e numero do RPS, para nova consulta da NFS-e pelo RPS.
                string chavedsf = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item+"."+envio.ConsultarLoteRpsEnvio.Protocolo;
                // Needs the protocol file written at send time; a lote that this plug-in did not
                // send has none, and then no marker is written.
                if (File.Exists(CaminhoLote(chavedsf)))
                {
                    // Reads back the two lines GravaDados wrote at send time. With NF and 10
                    // stored for CNPJ 123, the marker becomes lotes/123.NF.10.semsucesso, the same
                    // key BeltaroConsultarNfseRps builds from its RPS number.
                    StreamReader sr = new StreamReader(CaminhoLote(chavedsf));
                    string serieDsf = sr.ReadLine();
                    string rpsDsf = sr.ReadLine();
                    sr.Close();
                    string chavedsfSemSucesso = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item+"."+serieDsf+"."+rpsDsf+".semsucesso";             
                    // Stores the protocol number under cnpj.serie.rps.semsucesso.
                    // BeltaroConsultarNfseRps then re-queries the lote instead of reading a cached
                    // NFS-e.
                    GravaRetornoConsulta(envio.ConsultarLoteRpsEnvio.Protocolo, chavedsfSemSucesso);
                }
            }
            else
            {
                Log.WriteLine("Sucesso!");
                // The writes below need lotes to exist, because StreamWriter does not create it.
                if (!Directory.Exists("lotes")) Directory.CreateDirectory("lotes");
	            sXmlPrefeitura = r;
                // This overload matches the element's qualified name and takes no namespace, so it
                // finds ConsultaNFSe elements written without a prefix.
                XmlNodeList ConsultaNFSe = rDoc.GetElementsByTagName("ConsultaNFSe");

                // Success with no ConsultaNFSe answers Situacao 2 with an E98 message and writes
                // no files.
                if(ConsultaNFSe.Count == 0)
                {
	                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<Situacao>2</Situacao>\n<ListaMensagemRetorno>\n<MensagemRetorno>\n<Codigo>E98</Codigo>\n<Mensagem>Retorno ConsultaNFSe vazio da prefeitura.</Mensagem>\n</MensagemRetorno>\n</ListaMensagemRetorno>\n</ConsultarLoteRpsResposta>";
                }
                else
                {
                    string respfinal = "";
                    // Each note is cached twice. Under cnpj.serie.rps it is stored as a
                    // ConsultarNfseRpsResposta, read by BeltaroConsultarNfseRps and by the
                    // RPS-substitution lookup in the converter. Under cnpj.numeroNFSe it is stored
                    // as a ConsultarNfseFaixaResposta, read by BeltaroConsultarNfse and by the
                    // cancellation. Example: SerieRPS NF, NumeroRPS 10 and NumeroNFe 77 for CNPJ
                    // 123 give lotes/123.NF.10 and lotes/123.77, overwriting existing files.
                    foreach (XmlNode xnNfse in ConsultaNFSe)                
                    {
                        // utilizado para pesquisa do arquivo de envio 
                        sNumeroNota = xnNfse["NumeroNFe"].InnerText;
                        string serieRPS =  "";
                        string nroRPS = "";
                        // MontaCompNfse also returns the RPS series and number through its ref
                        // arguments, and these form the first cache key.
                        string compNfse = MontaCompNfse(xnNfse, ref serieRPS, ref nroRPS);
                        respfinal = respfinal + compNfse;
                        string respostaConsultaNfseRps = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" + compNfse + "\n</ConsultarNfseRpsResposta>";
                        string chavedsf = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + serieRPS + "." + nroRPS;	                
                        GravaRetornoConsulta(respostaConsultaNfseRps, chavedsf);
                        
                        chavedsf = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "."+sNumeroNota;
                        string respostaConsultaNfseFaixa = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaNfse>\n" + compNfse + "\n</ListaNfse>\n</ConsultarNfseFaixaResposta>";
                        GravaRetornoConsulta(respostaConsultaNfseFaixa, chavedsf);
                    }
                    // Situacao 4, with every CompNfse of the reply in document order inside one
                    // ListaNfse.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<Situacao>4</Situacao>\n<ListaNfse>\n" + respfinal + "\n</ListaNfse>\n</ConsultarLoteRpsResposta>";  
                }            
            }
        }
        
        /// <summary>
        /// Looks an RPS up without calling the city unless a .semsucesso marker exists. Both keys
        /// use the literal series NF, matching the SerieRPS the converter always sends, and ignore
        /// the series in the request. With a marker, the stored protocol drives a full
        /// BeltaroConsultarLoteRps, which may in turn write the cached files; without one, the file
        /// cached by an earlier successful lote query is returned. When present, the marker takes
        /// precedence over a cached file.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_dsf BeltaroConsultarNfseRps " + VERSAO);
            string chavedsf = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "."+tpSerieRPS.NF+"."+envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero.Trim();
            string chavedsfSemSucesso = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "."+tpSerieRPS.NF+"."+envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero.Trim()+".semsucesso";            
            string protocoloSemSucesso = "";
            if (File.Exists(CaminhoLote(chavedsfSemSucesso)))
            {                
                // The marker file holds the protocol written by GravaRetornoConsulta; reading it
                // back joins its lines, which leaves just the protocol text.
                protocoloSemSucesso = retornaConsultaSemSucesso(chavedsfSemSucesso, "ConsultarNfseRps");
                // A minimal lote-query request is assembled from the RPS query so that
                // BeltaroConsultarLoteRps can be reused as is; only the CNPJ and the protocol feed
                // the XML and keys it builds.
                BeltaroConsultarLoteRpsEnvio ws_envio = new BeltaroConsultarLoteRpsEnvio();
                ws_envio.ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
                ws_envio.ConsultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                ws_envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
                ws_envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
                ws_envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName;
                ws_envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
                ws_envio.ConsultarLoteRpsEnvio.Protocolo = protocoloSemSucesso;
                BeltaroConsultarLoteRps(ws_envio, url, certificado, ref resposta);
            } 
            else
            {
                resposta = retornaConsulta(chavedsf, "ConsultarNfseRps");
            }
            // A lote-query answer is renamed to ConsultarNfseRpsResponse form and loses its
            // Situacao 2 or 3 element. Situacao 4 and the cached answers are not changed by these
            // replaces.
            resposta = resposta.Replace("<ConsultarLoteRpsResposta", "<ConsultarNfseRpsResposta");
            resposta = resposta.Replace("</ConsultarLoteRpsResposta", "</ConsultarNfseRpsResposta");
            resposta = resposta.Replace("<Situacao>2</Situacao>","");
            resposta = resposta.Replace("<Situacao>3</Situacao>","");          
            Log.WriteLine("RESPOSTA\r\n" + resposta);
        }
        
        /// <summary>
        /// Answers entirely from lotes/cnpj.numero, written by BeltaroConsultarLoteRps; no request
        /// reaches the city, and url and certificado are not used. The initial number passes
        /// through FunGenericas.retornaNumeroNfse, the same call the cancellation uses to build its
        /// key. A missing file yields the code 99 not-found answer from retornaConsulta.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_dsf BeltaroConsultarNfse " + VERSAO);
            string chavedsf = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + "." + FunGenericas.retornaNumeroNfse(envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Trim()); // não verifica o NumeroFinal!
            resposta = retornaConsulta(chavedsf, "ConsultarNfseFaixa");
            Log.WriteLine("RESPOSTA\r\n" + resposta);
        }
    
    
        /// <summary>
        /// Cancels one NFS-e. The conversion needs the CodigoVerificacao from the cached lote-query
        /// file, so a note whose lote was never queried successfully here fails before anything is
        /// sent. The request is signed like a lote, posted with cancelar, and the reply is mapped.
        /// Success, or an alert saying the note is already cancelled, produces a locally built
        /// RetCancelamento and stores the city XML; otherwise errors and alerts become
        /// MensagemRetorno entries.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_dsf BeltaroCancelarNfse " + VERSAO);
            // TRATAMENTOS DO TAGS DESTINADAS A PREFEITURA
            string XMLEnvio = "";
            // On false the ref argument already holds a complete CancelarNfseResposta error, so it
            // is returned as the answer unchanged.
            if (!ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio, envio, ref XMLEnvio))
            {
                resposta = XMLEnvio;
            }
            else
            {
                Log.WriteLine("ENVIO convertido\r\n" + XMLEnvio);

                // assinando XMLEnvio: inicio
                XmlDocument pDoc = new XmlDocument();
                pDoc.LoadXml(XMLEnvio);
                if (certificado != null)
                {
                    Log.WriteLine("certificado versao:" + certificado.Version);
                    Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
                    // Signed with the same element name as a lote, since the cancel request also
                    // wraps its Nota in a Lote element.
                    AssinadorXml.AssinaXML(certificado, "Lote", null,null, ref pDoc);
                }
                XMLEnvio = pDoc.OuterXml;
                Log.WriteLine("ENVIO assinado\r\n" + XMLEnvio);
                // assinando XMLEnvio: fim

                // enviando XMLEnvio assinado para WebService: inicio
                LoteRpsService ws = new LoteRpsService();
                ws.Url = url;
                // - INICIO - Desativa o protocolo de segurança conforme constata na configurador
                string cnpjConfigurador_DesativaProtocolo = FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "DesativaProtocolo");
                if (cnpjConfigurador_DesativaProtocolo.Equals("sim")) 
                {
                    Log.WriteLine("Protocolo Desativado");
                }
                else
                {
                    System.Net.ServicePointManager.Expect100Continue = false;
                    ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                }
                // Same rule as sending: the certificate is attached only for https.
                if (url.StartsWith("https"))
                {
                    ws.ClientCertificates.Add(certificado);
                }

                string r = ws.cancelar(XMLEnvio);
                Log.WriteLine("RESPOSTA\r\n" + r);
                // This raw reply is replaced on each path below: by E98 when it does not parse, or
                // by the mapped answer otherwise.
                resposta = r;
                
                // Trata o XML de saída do método 
                sXmlPrefeitura = r;
        	    XmlDocument pDoc2 = new XmlDocument();
                try
                {
                    pDoc2.LoadXml(r);
                }
                catch (Exception e)
                {
                    Log.WriteLine("ERRO: " + e);
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaMensagemRetorno>\n<MensagemRetorno>\n<Codigo>E98</Codigo>\n<Mensagem>XML mal formado retornado pela prefeitura</Mensagem>\n<Correcao>Verficar erro encontrado!</Correcao>\n</MensagemRetorno>\n</ListaMensagemRetorno>\n</CancelarNfseResposta>";
                    return;
                }
                
                //Coleta do XML retornado pela Prefeitura
                XmlNodeList xnErrosLoteRps = pDoc2.GetElementsByTagName("Erros", "*");
                XmlNodeList xnErroLoteRps = pDoc2.GetElementsByTagName("Erro", "*");
                XmlNodeList xnAlertasLoteRps = pDoc2.GetElementsByTagName("Alertas", "*");
                XmlNodeList xnAlertaLoteRps = pDoc2.GetElementsByTagName("Alerta", "*");
                XmlNodeList xnSuceso = pDoc2.GetElementsByTagName("Sucesso", "*");            
                XmlNodeList xnData = pDoc2.GetElementsByTagName("DataEnvioLote", "*");
                string msgErros = "";
        	    string msgAlertas = "";
                // A response without Sucesso is treated as not successful. Any other value than
                // "false" is treated as success.
                if(xnSuceso.Count == 0 || xnSuceso[0].InnerText.ToLower().Equals("false")) 
                {         
                    if (xnAlertaLoteRps != null && xnAlertaLoteRps.Count > 0)
                    {
                        // Only the first Alerta is inspected. When its lower-cased text contains
                        // nfse ja cancelada, the cancellation is reported as confirmed, the same
                        // as a successful one.
                        if (xnAlertaLoteRps[0].InnerText.ToLower().Contains("nfse ja cancelada"))
                        {
                                Log.WriteLine("Contem: NFSe ja cancelada. Nota já cancelada na Prefeitura!");
                                sNumeroNota = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                        	    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                                MontaRetCancelamento(envio) +
                        	    "</CancelarNfseResposta>";    
                                if(sNumeroNota!="")
                        			GravaXmlPrefeitura.GravaXmlPrefeituraCancelamento(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, sNumeroNota, sXmlPrefeitura);
                                return;
                        }
                        // retCancelamento=true enables the rewrite of codes 1474 and 1475 to LX1
                        // with a pending-acceptance Correcao.
                        ConverteListaMensagemRetorno(xnAlertasLoteRps, true, true, out msgAlertas);
                    }
                
                    if (xnErroLoteRps != null && xnErroLoteRps.Count > 0)
                    {
                        ConverteListaMensagemRetorno(xnErrosLoteRps, false, true, out msgErros);
                    }    
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaMensagemRetorno>\n" +
                    msgErros + msgAlertas +
                    "</ListaMensagemRetorno>\n</CancelarNfseResposta>";
                }else 
                {
                    sNumeroNota = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                    // RetCancelamento is built from the request, not from the city reply; the
                    // reply itself only goes to GravaXmlPrefeituraCancelamento.
                    resposta =  "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                    MontaRetCancelamento(envio) +
                    "</CancelarNfseResposta>";	
                    if(sNumeroNota!="")
                        GravaXmlPrefeitura.GravaXmlPrefeituraCancelamento(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, sNumeroNota, sXmlPrefeitura);        
                }
            }
        }
        /// <summary>
        /// Answers with Rotinas.OperacaoNaoImplementada and does not contact the city; tentativas
        /// and intervalo are not used.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_dsf BeltaroEnviarLoteRpsSincrono " + VERSAO);
             resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /// <summary>
        /// Returns the not-implemented answer for ConsultarSituacaoLoteRps without any request.
        /// </summary>
        private String ConsultarSituacaoLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
        {
             return Rotinas.OperacaoNaoImplementada("ConsultarSituacaoLoteRps");
        }

        // procedimentos privados do plugin
        public static string MontaCompNfse(XmlNode pxnNode, ref string serieRps, ref string numeroRps)
        {
          // envio do retorno  
            serieRps = pxnNode["SerieRPS"].InnerText;
            // Builds a minimal ABRASF CompNfse from one city ConsultaNFSe node. The number,
            // verification code, emission date and RPS number and series come from the node, while
            // Tipo 1, Status 1, OptanteSimplesNacional 2 and IncentivoFiscal 2 are fixed, and the
            // RPS date also serves as the NFS-e date and Competencia. A missing child makes the
            // indexer return null, and its InnerText access throws.
            numeroRps = pxnNode["NumeroRPS"].InnerText;
            string dataEmissaoRPS = pxnNode["DataEmissaoRPS"].InnerText;
            // A date-only value, shorter than 12 characters, is extended to midnight, so
            // yyyy-MM-dd becomes yyyy-MM-ddT00:00:00. Longer values are used as given.
            if (dataEmissaoRPS.Length < 12) dataEmissaoRPS = dataEmissaoRPS + "T00:00:00";    
            string compNfse =
                    "<CompNfse>\n" +
                         " <Nfse>\n" +
                         "  <InfNfse>\n" +
                         "   <Numero>" + pxnNode["NumeroNFe"].InnerText + "</Numero>\n" +
                         "   <CodigoVerificacao>" + pxnNode["CodigoVerificacao"].InnerText + "</CodigoVerificacao>\n" +
                         "   <DataEmissao>" + dataEmissaoRPS + "</DataEmissao>\n" +
                         "    <DeclaracaoPrestacaoServico>\n" +
                         "     <InfDeclaracaoPrestacaoServico>\n" +
                         "      <Rps>\n" +
                         "       <IdentificacaoRps>\n" +
                         "        <Numero>" + numeroRps + "</Numero>\n" +
                         "        <Serie>" + serieRps + "</Serie>\n" +
                         "        <Tipo>1</Tipo>\n" +
                         "       </IdentificacaoRps>\n" +
                         "       <DataEmissao>" + dataEmissaoRPS + "</DataEmissao>\n" +
                         "       <Status>1</Status>\n" +
                         "      </Rps>\n" +
                         "      <Competencia>" + dataEmissaoRPS + "</Competencia>\n" +
                         "      <OptanteSimplesNacional>2</OptanteSimplesNacional>\n" +
                         "      <IncentivoFiscal>2</IncentivoFiscal>\n" +
                         "     </InfDeclaracaoPrestacaoServico>\n" +
                         "    </DeclaracaoPrestacaoServico>\n" +
                         "   </InfNfse>\n" +
                         " </Nfse>\n" +
                         "</CompNfse>";  
            return compNfse;
        }
    
        /// <summary>
        /// Turns the city's Erros or Alertas containers into ABRASF MensagemRetorno elements
        /// appended to msgRetorno. Inside each container, children whose local name is Erro, or
        /// Alerta when alertas is true, are read: one child gives only the message, and two or more
        /// give the code and then the message. A blank code, message or Correcao falls back to 99
        /// or to fixed texts.
        /// </summary>
        private void ConverteListaMensagemRetorno(XmlNodeList listadeerros, bool alertas,  bool retCancelamento, out string msgRetorno)
        {
            msgRetorno = "";
            string tag = "Erro";
            if (alertas)
                tag = "Alerta";
            
            for (int i = 0; i < listadeerros.Count; i++)
            {
                XmlNode xnErroLoteRps = listadeerros[i];
                string xmlCodigo = "";
                string xmlMensagem = "";
                string xmlCorrecao = "";
                foreach (XmlNode xnDtl in xnErroLoteRps.ChildNodes)
                {
                    if (xnDtl.LocalName.Equals(tag))
                    {
                        if (xnDtl.ChildNodes.Count == 1)
                        {
                            xmlMensagem = xnDtl.ChildNodes[0].InnerText;
                        }
                        else if(xnDtl.ChildNodes != null && xnDtl.ChildNodes.Count > 0)
                        {
                            xmlCodigo = xnDtl.ChildNodes[0].InnerText;
                            xmlMensagem = xnDtl.ChildNodes[1].InnerText;
                        }
                    }
            
                    if (xmlCodigo.Trim().Equals(""))
                        xmlCodigo = "99";
                    if (xmlMensagem.Trim().Equals(""))
                        xmlMensagem = "Não foi retornada mensagem de retorno!";
                    if (xmlCorrecao.Trim().Equals(""))
                        xmlCorrecao = "Verficar erro encontrado!";

                    // Cancellation only: code 1474 or 1475 with message X becomes Codigo LX1,
                    // Mensagem "1474 - X" and a Correcao saying the tomador still has to accept.
                    if ((xmlCodigo.Equals("1474") || xmlCodigo.Equals("1475")) && retCancelamento)
                    {
                         xmlMensagem = xmlCodigo + " - " + xmlMensagem;
                         xmlCodigo = "LX1";
                         xmlCorrecao = "Pedido de Cancelamento pendente de aceito do tomador.";
                    }

                    // Codigo and Mensagem come from the city and are escaped. Correcao is only
                    // ever one of the fixed texts set above, so it is inserted as is.
                    msgRetorno = msgRetorno +
                        "<MensagemRetorno>\n<Codigo>"+SecurityElement.Escape(xmlCodigo)+"</Codigo>\n<Mensagem>"+SecurityElement.Escape(xmlMensagem)+"</Mensagem>\n<Correcao>"+xmlCorrecao+"</Correcao>\n</MensagemRetorno>\n";            
                }
            }
        }
    
        /// <summary>
        /// Writes the verification code as the only line of the file for chave, replacing earlier
        /// content; finally closes the writer even if WriteLine throws.
        /// </summary>
        private void GravaCodigoVerificacao(string chave, string codigoVerificacao)
        {
            StreamWriter sw = new StreamWriter(CaminhoLote(chave));
    
            try {
                sw.WriteLine(codigoVerificacao);
            } finally {
                sw.Close();
            }
        }
    
        /// <summary>
        /// Returns the first line of the file for chave; a missing file throws from the
        /// StreamReader constructor, before the try.
        /// </summary>
        private string CarregaCodigoVerificacao(string chave)
        {
            string codverificacao = "";
            StreamReader sr = new StreamReader(CaminhoLote(chave));
    
            try {
                codverificacao = sr.ReadLine();
            } finally {
                sr.Close();
            }
            return codverificacao;
        } 
        
        /// <summary>
        /// The configured CNPJREMETENTE, when not blank, replaces the prestador's own CNPJ as
        /// remetente in the send, lote-query and cancel headers.
        /// </summary>
        private string cnpj_Remetente(string cnpj)
        {
        	string cnpjR = "";        	
        	cnpjR = FunGenericas.BuscaComplementosConfigurador(cnpj, "CNPJREMETENTE");
        	Log.WriteLine("cnpjConfigurador_CNPJRemetente:" + cnpjR);
        	if(!cnpjR.Trim().Equals(""))
				return cnpjR;
			else
				return cnpj;
        }     
        // trata a minha estrutura de entrada, equivalente a estrutura da prefeitura
        private ReqEnvioLoteRPS ConverteEnviarLoteRpsEnvio(EnviarLoteRpsEnvio orig,BeltaroEnviarLoteRpsEnvio envio, ref string assinaturatags)
        {
        	// Maps one ABRASF lote onto ReqEnvioLoteRPS, RPS by RPS. The header accumulates the
        	// date range and the value totals over all RPS, while each RPS gets its own totals for
        	// strAssinatura. The signature is computed last in the loop because it reads fields
        	// set before it. ListaRps and ComplementoRps are indexed by position up to
        	// QuantidadeRps, so both need at least that many entries. Errors are not caught here.
        	string cnpjConfigurador_CompletaServico = FunGenericas.BuscaComplementosConfigurador(orig.LoteRps.CpfCnpj.Item,"completaCodigoAtividade").ToLower().TrimStart();
        	// Per-RPS values for strAssinatura, reset at the top of each iteration, while the
        	// header totals keep adding across iterations.
        	decimal dbTotalDeducoesRPS = 0;
        	decimal dbTotalServicoRPS = 0;
        	
            ReqEnvioLoteRPS dest = new ReqEnvioLoteRPS();
            dest.Cabecalho = new ReqEnvioLoteRPSCabecalho();
            // CodCidade is the SIAFI code of the prestador's IBGE municipality. An IBGE code
            // absent from municipios_dsf.txt comes back unchanged and is sent as is, and a failed
            // lookup gives 0.
            dest.Cabecalho.CodCidade = Convert.ToUInt32(Municipio.Pesquisa(envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio));

            dest.Cabecalho.CPFCNPJRemetente = cnpj_Remetente(orig.LoteRps.CpfCnpj.Item);

            dest.Cabecalho.RazaoSocialRemetente  = envio.ComplementoLote.DadosPrestador.RazaoSocial.Replace("\n","");
            dest.Cabecalho.transacao = true;
            dest.Cabecalho.QtdRPS = orig.LoteRps.QuantidadeRps.ToString();
            dest.Cabecalho.Versao = 1;
            dest.Cabecalho.MetodoEnvio = tpMetodoEnvio.WS;
            dest.Lote = new tpLote();
            dest.Lote.Id = "lote:" + orig.LoteRps.Id;
            // The array is sized from QuantidadeRps, not from ListaRps.Length; the loop below
            // fills each slot.
            dest.Lote.RPS = new tpRPS[orig.LoteRps.QuantidadeRps];
            tpRPS[] dest_RPS = dest.Lote.RPS;

            // These two options are read once per lote; most others below are looked up again for
            // every RPS.
            String cnpjConfigurador_EnviaCodigoServico = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item,"EnviaCodigoServico").Trim().ToLower();
            string tagRetiraPonto = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item,"RetiraPonto").Trim().ToLower();

            for (int i = 0; i < orig.LoteRps.QuantidadeRps; i++)
            {
	            dbTotalServicoRPS = 0;
            	dbTotalDeducoesRPS = 0;
                dest_RPS[i] = new tpRPS();

                if (envio.ComplementoLote.DadosPrestador.RazaoSocial != null)
                {
                    dest_RPS[i].RazaoSocialPrestador = envio.ComplementoLote.DadosPrestador.RazaoSocial;
                }

                // Unless IM_zeros_esquerda is sim, the number is sent without leading zeros, so
                // 00012345 becomes 12345. Text that is not a valid Int32 throws and ends the
                // conversion.
                if (FunGenericas.BuscaComplementosConfigurador(orig.LoteRps.CpfCnpj.Item, "IM_zeros_esquerda").ToLower() == "sim")
                {
                    dest_RPS[i].InscricaoMunicipalPrestador = orig.LoteRps.InscricaoMunicipal; 

                }

                else dest_RPS[i].InscricaoMunicipalPrestador = Convert.ToInt32(orig.LoteRps.InscricaoMunicipal).ToString();
                
                if (envio.ComplementoLote.DadosPrestador.Contato != null)
                {
                    if (envio.ComplementoLote.DadosPrestador.Contato.Telefone != null && !envio.ComplementoLote.DadosPrestador.Contato.Telefone.Trim().Equals(""))
                    {
                        string telefoneTemp = "";
                        string DDDTemp = "";
                        // DDDtelefone splits the contact into DDD and number. Only non-empty parts
                        // are assigned, so the fields stay unset when the contact has no usable
                        // digits.
                        DDDtelefone(envio.ComplementoLote.DadosPrestador.Contato.Telefone, out DDDTemp,out telefoneTemp);
                        
                        if (!telefoneTemp.Trim().Equals(""))
                            dest_RPS[i].TelefonePrestador = telefoneTemp;
                        
                        if (!DDDTemp.Trim().Equals(""))
                            dest_RPS[i].DDDPrestador = DDDTemp;
                    }
                }

                // variaveis auxiliares
                tcInfRps RPSlin = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                tcInfDeclaracaoPrestacaoServico DeclaracaoPrestacaoServicoLin = 
                    orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                
                // Tracks the earliest and latest RPS dates for the header: emission days 5, 3 and
                // 9 of one month give dtInicio day 3 and dtFim day 9.
                if (i == 0)
                {
                    dest.Cabecalho.dtInicio = RPSlin.DataEmissao;
                    dest.Cabecalho.dtFim = RPSlin.DataEmissao;
                }
                else
                {
                    if (RPSlin.DataEmissao < dest.Cabecalho.dtInicio)
                    {
                        dest.Cabecalho.dtInicio = RPSlin.DataEmissao;
                    }
                    if (RPSlin.DataEmissao > dest.Cabecalho.dtFim)
                    {
                        dest.Cabecalho.dtFim = RPSlin.DataEmissao;
                    }
                }

                tcDadosServico ServicoLin = DeclaracaoPrestacaoServicoLin.Servico;
                
                // SerieRPS is always NF, which is why the RPS cache keys built from requests use
                // tpSerieRPS.NF instead of the series in the request.
                dest_RPS[i].Id = "rps:" + RPSlin.IdentificacaoRps.Numero;
                dest_RPS[i].TipoRPS = tpTipoRPS.RPS;
                dest_RPS[i].SerieRPS = tpSerieRPS.NF;
                // Convert.ToInt32 needs a numeric RPS number; anything else throws and aborts the
                // conversion.
                dest_RPS[i].NumeroRPS = Convert.ToInt32(RPSlin.IdentificacaoRps.Numero);
                dest_RPS[i].SituacaoRPS = tpSituacaoRPS.N;
                dest_RPS[i].DataEmissaoRPS = RPSlin.DataEmissao;
                dest_RPS[i].SeriePrestacao = 99;

                if (RPSlin.RpsSubstituido != null)
                {
                    String cnpjConfigurador_SerieRPSSubstituido = "";
                    String cnpjConfigurador_DataEmissaoNFSeSubstituida = "";
                    cnpjConfigurador_SerieRPSSubstituido = FunGenericas.BuscaComplementosConfigurador(orig.LoteRps.CpfCnpj.Item, "enviaSerieRPSSubstituido");
                    // Only the exact value nao suppresses the replaced series; any other value,
                    // including other casings, sends it.
                    if(cnpjConfigurador_SerieRPSSubstituido != "nao") dest_RPS[i].SerieRPSSubstituido = RPSlin.RpsSubstituido.Serie;

                    dest_RPS[i].NumeroRPSSubstituido = Convert.ToInt32(RPSlin.RpsSubstituido.Numero);
                    dest_RPS[i].NumeroRPSSubstituidoSpecified = true;
                    // This key matches the file that BeltaroConsultarLoteRps writes on success
                    // (cnpj.NF.numero). The NFS-e number and date of the replaced RPS come from
                    // that stored response.
                    String sChaveSubstituida = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "."+tpSerieRPS.NF+"."+RPSlin.RpsSubstituido.Numero;
                    string conteudoSubstituida = "";                   
                    string NumeroNota = "";
                    string diretorio = "lotes";
                    string pgDataEmissao = "";
                    Log.WriteLine("Chave = " + sChaveSubstituida);
                    Log.WriteLine("Diretorio = " + diretorio);
                    Log.WriteLine("Diretorio Completo = " + diretorio + "\\" + sChaveSubstituida);
                    // The cached file is the ConsultarNfseRpsResposta written by a lote query. Its
                    // first Numero is InfNfse/Numero, the NFS-e number, which comes ahead of the
                    // RPS Numero, and its first DataEmissao is the NFS-e date, so index 0 picks
                    // the replaced note's number and date.
                    try
                    {
                        StreamReader sr = new StreamReader(CaminhoLote(sChaveSubstituida));
                        conteudoSubstituida = sr.ReadToEnd();
                        sr.Close();
                        XmlDocument XMLSubstituida = new XmlDocument();
                        XMLSubstituida.LoadXml(conteudoSubstituida);
                        
                        XmlNodeList xnNumeroNota = XMLSubstituida.GetElementsByTagName("Numero", "*");
                        XmlNodeList xnDataEmissao = XMLSubstituida.GetElementsByTagName("DataEmissao", "*");
                        NumeroNota = xnNumeroNota[0].InnerText;
                        pgDataEmissao = xnDataEmissao[0].InnerText;
                        
                    }
                    catch
                    {
                        // Any failure, such as a missing file, leaves NumeroNota at 0 and
                        // pgDataEmissao empty, so the replaced NFS-e is sent as number 0 with no
                        // date.
                        NumeroNota = "0";
                    }
                cnpjConfigurador_DataEmissaoNFSeSubstituida = FunGenericas.BuscaComplementosConfigurador(orig.LoteRps.CpfCnpj.Item, "enviaDataEmissaoNFSeSubstituida");
                // When "enviaDataEmissaoNFSeSubstituida" is "sim", the date is truncated to
                // yyyy-MM-dd. If the stored file was not found, there is no date to send.
                if(cnpjConfigurador_DataEmissaoNFSeSubstituida == "sim" && pgDataEmissao.Length >= 10) dest_RPS[i].DataEmissaoNFSeSubstituida = pgDataEmissao.Substring(0,10);

                    dest_RPS[i].NumeroNFSeSubstituida = Convert.ToInt32(NumeroNota);
                    dest_RPS[i].NumeroNFSeSubstituidaSpecified = true;
                }
           
                tcValoresDeclaracaoServico valoresOrig = ServicoLin.Valores;

                int IbgeCidPrestador = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
                int IbgeCidTomador = DeclaracaoPrestacaoServicoLin.Servico.CodigoMunicipio;
                // The header services total uses the discounted value, with each term rounded to
                // two places through ToString("n2") and back in the current culture. Example:
                // ValorServicos 150.00 with discounts 10.00 and 5.50 adds 134.50 here and also
                // becomes dbTotalServicoRPS for the signature; deductions are summed separately.
                dest.Cabecalho.ValorTotalServicos += Convert.ToDecimal((valoresOrig.ValorServicos - (valoresOrig.DescontoCondicionado + valoresOrig.DescontoIncondicionado)).ToString("n2"));
                dest.Cabecalho.ValorTotalDeducoes += Convert.ToDecimal(valoresOrig.ValorDeducoes.ToString("n2"));
                
                Log.WriteLine("ValorServicos: " + valoresOrig.ValorServicos);
                Log.WriteLine("valoresOrig.DescontoCondicionado: " + valoresOrig.DescontoCondicionado);
                Log.WriteLine("valoresOrig.DescontoIncondicionado: " + valoresOrig.DescontoIncondicionado);

                dbTotalServicoRPS = Convert.ToDecimal((valoresOrig.ValorServicos - (valoresOrig.DescontoCondicionado + valoresOrig.DescontoIncondicionado)).ToString("n2"));
                dbTotalDeducoesRPS = Convert.ToDecimal(valoresOrig.ValorDeducoes.ToString("n2"));
                
                Log.WriteLine("dbTotalDeducoesRPS: " + valoresOrig.DescontoIncondicionado);
              
    
                // CodigoAtividade prefers CodigoTributacaoMunicipio and falls back to
                // ItemListaServico. Example: 17.01 with RetiraPonto sim becomes 1701, and with
                // completaCodigoAtividade sim it is then padded on the right to 170100000.
                dest_RPS[i].CodigoAtividade = ServicoLin.CodigoTributacaoMunicipio; 
                if (string.IsNullOrEmpty(ServicoLin.CodigoTributacaoMunicipio))
                {
                	dest_RPS[i].CodigoAtividade = ServicoLin.ItemListaServico;
                }
                if(tagRetiraPonto.Equals("sim"))
                {
					dest_RPS[i].CodigoAtividade = dest_RPS[i].CodigoAtividade.Replace(".", "");
                }
				dest_RPS[i].CodigoAtividade = cnpjConfigurador_CompletaServico.Equals("sim") ? dest_RPS[i].CodigoAtividade.PadRight(9,'0') : dest_RPS[i].CodigoAtividade;

                // CODIGO DE SERVIÇO
                if (cnpjConfigurador_EnviaCodigoServico == "sim")
                {
                	// CodigoServico is sent only when EnviaCodigoServico is sim and
                	// ItemListaServico exists; the same RetiraPonto option decides whether its
                	// dots are removed.
                	if (ServicoLin.ItemListaServico != null)
                	{
                    if(tagRetiraPonto.Equals("sim"))
                    {
						 dest_RPS[i].CodigoServico = ServicoLin.ItemListaServico.Replace(".", "");
                    }
                    else
                    {
                   		 dest_RPS[i].CodigoServico = ServicoLin.ItemListaServico;
                    }
                	} 
                }

                dest_RPS[i].AliquotaAtividade = valoresOrig.Aliquota;
                // IssRetido 1 marks ISS withheld (R); every other value, 0 or 2 for instance,
                // gives A.
                if (ServicoLin.IssRetido == 1)
                    dest_RPS[i].TipoRecolhimento = tpTipoRecolhimento.R;
                else
                    dest_RPS[i].TipoRecolhimento = tpTipoRecolhimento.A; // 'A' A receber, 'R' Retido na Fonte
                // IbgeCidTomador holds the service's CodigoMunicipio, not the tomador's address.
                // When it equals the prestador's city, the prestador's municipality and name are
                // used; otherwise the service municipality and
                // ComplementoRps[i].NomeMunicipioTomador are used.
                if (IbgeCidPrestador == IbgeCidTomador)
                {
                    dest_RPS[i].MunicipioPrestacao = Convert.ToUInt32(Municipio.Pesquisa(IbgeCidPrestador));
                    dest_RPS[i].MunicipioPrestacaoDescricao = envio.ComplementoLote.NomeMunicipioPrestador;
                }
                else
                {
                    dest_RPS[i].MunicipioPrestacao = Convert.ToUInt32(Municipio.Pesquisa(IbgeCidTomador));
                    dest_RPS[i].MunicipioPrestacaoDescricao = envio.ComplementoRps[i].NomeMunicipioTomador;
                }
                dest_RPS[i].Operacao = tpOperacao.A;
                // Decision order for Tributação: T when there is no ISS and the tax is not
                // withheld; otherwise T for the same municipality and E for a different one. After
                // that, optante 1 overrides to H, and optante 2 with zero ISS, recolhimento A and
                // zero alíquota overrides to C. Later rules win over earlier ones.
                if (valoresOrig.ValorIss == 0 && dest_RPS[i].TipoRecolhimento == tpTipoRecolhimento.A)
                    dest_RPS[i].Tributacao = tpTributacao.T;
                else
                {
                    if (IbgeCidPrestador == IbgeCidTomador)
                        dest_RPS[i].Tributacao = tpTributacao.T;
                    else
                        dest_RPS[i].Tributacao = tpTributacao.E;
                }
				// Example: ISS 0, not withheld, optante 2 and alíquota 0 first gets T, is not
				// touched by the optante 1 rule, and ends as C. The same RPS with optante 1 ends
				// as H.
				if(DeclaracaoPrestacaoServicoLin.OptanteSimplesNacional == 1)
				{
					dest_RPS[i].Tributacao = tpTributacao.H;
				}
				
				if (DeclaracaoPrestacaoServicoLin.OptanteSimplesNacional == 2)              
                if (valoresOrig.ValorIss == 0 && dest_RPS[i].TipoRecolhimento == tpTipoRecolhimento.A && valoresOrig.Aliquota == 0)
                    dest_RPS[i].Tributacao = tpTributacao.C;   

                // Each federal tax value is rounded to two places through the same n2 round trip
                // as the totals.
                dest_RPS[i].ValorPIS = Convert.ToDecimal(valoresOrig.ValorPis.ToString("n2"));
                dest_RPS[i].ValorCOFINS = Convert.ToDecimal(valoresOrig.ValorCofins.ToString("n2"));
                dest_RPS[i].ValorCSLL = Convert.ToDecimal(valoresOrig.ValorCsll.ToString("n2"));
                dest_RPS[i].ValorINSS = Convert.ToDecimal(valoresOrig.ValorInss.ToString("n2"));
                dest_RPS[i].ValorIR = Convert.ToDecimal(valoresOrig.ValorIr.ToString("n2"));

                // The rates come from FunGenericas.calculaAliquota on the gross ValorServicos, not
                // on the discounted total used in the header and the signature.
                dest_RPS[i].AliquotaPIS = FunGenericas.calculaAliquota(valoresOrig.ValorServicos, valoresOrig.ValorPis);

                dest_RPS[i].AliquotaCOFINS = FunGenericas.calculaAliquota(valoresOrig.ValorServicos, valoresOrig.ValorCofins);

                dest_RPS[i].AliquotaCSLL = FunGenericas.calculaAliquota(valoresOrig.ValorServicos, valoresOrig.ValorCsll);

                dest_RPS[i].AliquotaINSS = FunGenericas.calculaAliquota(valoresOrig.ValorServicos, valoresOrig.ValorInss);

                dest_RPS[i].AliquotaIR = FunGenericas.calculaAliquota(valoresOrig.ValorServicos, valoresOrig.ValorIr);
                
                // Unless enviaDescricao is nao, the description falls back from the RPS
                // complement's Observacao to the lote's Observacao and then to the service
                // Discriminacao, taking the first that is not null or empty.
                if (FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "enviaDescricao") == "nao")                
                    Log.WriteLine("Não envia descrição.");                
                else
                {
                    dest_RPS[i].DescricaoRPS = envio.ComplementoRps[i].Observacao;

                    if (string.IsNullOrEmpty(dest_RPS[i].DescricaoRPS))
                    {
                        dest_RPS[i].DescricaoRPS = envio.ComplementoLote.Observacao;
                    }

                    if (string.IsNullOrEmpty(dest_RPS[i].DescricaoRPS))
                    {
                        dest_RPS[i].DescricaoRPS = ServicoLin.Discriminacao;
                    }
                }

// pegar telefone prestador - ultimo - pois exite campo DDD
                if (FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "enviaTelefones") == "sim")
                {
                string telefonetemp = "";
                string DDDtemp = "";

                // With enviaTelefones sim, these assignments run after the earlier prestador
                // telephone handling and overwrite it, empty parts included. An exception, such as
                // a null Contato, is only logged, and the RPS continues without these fields.
                try
                {
                    DDDtelefone(envio.ComplementoLote.DadosPrestador.Contato.Telefone, out DDDtemp, out telefonetemp);
                    dest_RPS[i].DDDPrestador = DDDtemp;
                    dest_RPS[i].TelefonePrestador = telefonetemp;

                    DDDtelefone(envio.ComplementoLote.DadosPrestador.Contato.Telefone, out DDDtemp, out telefonetemp);
                    dest_RPS[i].DDDTomador = DDDtemp;
                    dest_RPS[i].TelefoneTomador = telefonetemp;
                }

                catch (Exception)
                {
                    Log.WriteLine("Telefone Prestador/Tomador inválidos!");
                }
                }


                // quantidadeServicos counts complements by RPS number only, while the loop below
                // also compares series and type. When ComplementoRps[i] carries this RPS's number,
                // the count is therefore an upper bound, and j never passes the end of the array.
                int qtdeServ = quantidadeServicos(envio, envio.ComplementoRps[i].IdentificacaoRps.Numero);
                if(qtdeServ>0)
                {
                    dest_RPS[i].Itens = new tpItens[qtdeServ];
                    var j = 0;
                    for (int w = 0; w < envio.ComplementoServicos.Length; w++)
                    {
                        tcIdentificacaoRps chaveItem = envio.ComplementoServicos[w].IdentificacaoRps;
                        if (chaveItem.Numero.Equals(RPSlin.IdentificacaoRps.Numero) &&
                            chaveItem.Serie.Equals(RPSlin.IdentificacaoRps.Serie) &&
                            chaveItem.Tipo.Equals(RPSlin.IdentificacaoRps.Tipo))
                        {
                            tcComplementoServico ItensOrig = envio.ComplementoServicos[w];
                            tpItens ItensDest = new tpItens();
                            dest_RPS[i].Itens[j] = ItensDest;
                            decimal decQuant = ItensOrig.Quantidade;
                            decimal decTotDesc = (ItensOrig.Servico.Valores.DescontoCondicionado + 
                                ItensOrig.Servico.Valores.DescontoIncondicionado);
                            ItensDest.DiscriminacaoServico = ItensOrig.Servico.Discriminacao;
                            ItensDest.Tributavel = tpItemTributavel.S;
                            ItensDest.TributavelSpecified = true;
                            ItensDest.ValorUnitario = ItensOrig.ValorUnitario;
                            
                            // With NaoEnviaDesconto sim, each item goes as one unit at the
                            // discounted value: ValorServicos 100.00 with 10.00 of discounts gives
                            // Quantidade 1, ValorUnitario 90.00 and ValorTotal 90.00.
                            string cnpjNaoEnviaDesconto = FunGenericas.BuscaComplementosConfigurador(orig.LoteRps.CpfCnpj.Item, "NaoEnviaDesconto").ToLower();
                            if(cnpjNaoEnviaDesconto == "sim")
                            {
                                ItensDest.Quantidade = 1;
                                ItensDest.ValorUnitario = Convert.ToDecimal((ItensOrig.Servico.Valores.ValorServicos- decTotDesc).ToString("n2"));                            
                                ItensDest.ValorTotal = Convert.ToDecimal((ItensOrig.Servico.Valores.ValorServicos - decTotDesc).ToString("n2"));
                            }
                            else
                            {     
                                // Without that option, an item keeps its quantity and unit price
                                // only when it has no discount and a whole quantity; otherwise it
                                // is collapsed to one unit at the full ValorServicos. Example:
                                // quantity 2,5 becomes 1 × ValorServicos, while quantity 2 with no
                                // discount keeps 2 and its unit price.
                                if (decTotDesc == 0 &&
                                        !TemValorDecimal(decQuant))
                                    {
                                        ItensDest.Quantidade = ItensOrig.Quantidade;
                                        ItensDest.ValorTotal = ItensOrig.Servico.Valores.ValorServicos;
                                    }
                                else
                                {
                                    ItensDest.Quantidade = 1;
                                    ItensDest.ValorUnitario = ItensOrig.Servico.Valores.ValorServicos;
                                    ItensDest.ValorTotal = ItensDest.ValorUnitario;
                                    
                                }
                            }
                            
                            // With ValidaQuantidadeValorUnitario sim, an item whose quantity times
                            // unit price differs from ValorServicos is collapsed to one unit: 3 ×
                            // 33.33 = 99.99 against 100.00 gives Quantidade 1, ValorUnitario
                            // 100.0000 and ValorTotal 100.00.
                            if (FunGenericas.BuscaComplementosConfigurador(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item,
									"ValidaQuantidadeValorUnitario").ToLower() == "sim")
					        {   
							    if (ItensDest.Quantidade*ItensDest.ValorUnitario != ItensOrig.Servico.Valores.ValorServicos)
							    {
								    ItensDest.Quantidade = 1;    
								    decimal arredondaValorUnitario = ItensOrig.Servico.Valores.ValorServicos;
								    ItensDest.ValorTotal = ItensOrig.Servico.Valores.ValorServicos;
							        string valorUnitarioCalculado = arredondaValorUnitario.ToString("N4");						     
							        ItensDest.ValorUnitario = Convert.ToDecimal(valorUnitarioCalculado);
							    }
						    }
                            j = j + 1;
                        }
                    }
                }
                if (DeclaracaoPrestacaoServicoLin.Tomador != null)
                {
                    tcDadosTomador tomadorLin = DeclaracaoPrestacaoServicoLin.Tomador;
                    if (tomadorLin.IdentificacaoTomador != null)
                    {
                        if (tomadorLin.IdentificacaoTomador.CpfCnpj != null)
                        {
                            dest_RPS[i].CPFCNPJTomador = tomadorLin.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        if (tomadorLin.Endereco != null)
                        {
						// The tomador IM is set only when the tomador has an address. It is
						// trimmed and padded to 11 digits, so 12345 becomes 00000012345, and a
						// missing IM sends eleven zeros.
						if (tomadorLin.IdentificacaoTomador.InscricaoMunicipal != null)
						   dest_RPS[i].InscricaoMunicipalTomador = tomadorLin.IdentificacaoTomador.InscricaoMunicipal.Trim().PadLeft(11, '0');
						else
						   dest_RPS[i].InscricaoMunicipalTomador = "0".PadLeft(11, '0');
                        }
                    }

                    String cnpjNaoEnviaIMTomador = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item,"naoEnviaIMTomador").Trim().ToLower();
                    if (cnpjNaoEnviaIMTomador.Equals("sim") && tomadorLin.Endereco != null)
                    {
                        // When "naoEnviaIMTomador" is "sim", the IM of a tomador from another city
                        // is cleared. A tomador without an address has no IM to clear.
                        int codIbgeMunTomador = tomadorLin.Endereco.CodigoMunicipio;
                        if(codIbgeMunTomador != IbgeCidPrestador)
                        {
                            dest_RPS[i].InscricaoMunicipalTomador = "";
                        }
                    }

                    if (tomadorLin.RazaoSocial != null && !tomadorLin.RazaoSocial.Trim().Equals(""))
                        dest_RPS[i].RazaoSocialTomador = tomadorLin.RazaoSocial.Trim();
                    
                    if (tomadorLin.Endereco != null)
                    {
                        if (tomadorLin.Endereco.Endereco != null)
                        {
                            // TipoLogradouroTomador is always RUA and TipoBairroTomador always
                            // Bairro, whatever the address; only the street and district names
                            // come from the request.
                            dest_RPS[i].TipoLogradouroTomador = "RUA";
                            dest_RPS[i].LogradouroTomador = tomadorLin.Endereco.Endereco;
                        }
                        if (tomadorLin.Endereco.Numero != null)
                            dest_RPS[i].NumeroEnderecoTomador = tomadorLin.Endereco.Numero;
                        if (tomadorLin.Endereco.Complemento != null)
                            dest_RPS[i].ComplementoEnderecoTomador = tomadorLin.Endereco.Complemento;
                        if (tomadorLin.Endereco.Bairro != null)
                        {
							dest_RPS[i].TipoBairroTomador = "Bairro";
							dest_RPS[i].BairroTomador = tomadorLin.Endereco.Bairro;
                        }
                        // CidadeTomador is the SIAFI code of the address municipality, while its
                        // description comes from ComplementoRps[i].NomeMunicipioTomador.
                        dest_RPS[i].CidadeTomador = Convert.ToUInt32(Municipio.Pesquisa(tomadorLin.Endereco.CodigoMunicipio));
                        dest_RPS[i].CidadeTomadorDescricao = envio.ComplementoRps[i].NomeMunicipioTomador;
                        if (tomadorLin.Endereco.Cep != null)
                        {
                            // Removes parentheses and hyphens from the CEP; other characters, such
                            // as dots or spaces, remain.
                            dest_RPS[i].CEPTomador = tomadorLin.Endereco.Cep.Replace("(", "").Replace(")", "").Replace("-", "");
                        }
                    }
                    if (tomadorLin.Contato != null)
                    {
                        if (tomadorLin.Contato.Telefone != null && !tomadorLin.Contato.Telefone.Trim().Equals("")) 
                        {
                        	string telefoneT = "";
                        	string DDDT = "";
                        	// This runs after the enviaTelefones block, so a non-empty tomador
                        	// telephone replaces the DDD and number that block set.
                        	DDDtelefone(tomadorLin.Contato.Telefone, out DDDT,out telefoneT);
                        	if (!telefoneT.Trim().Equals(""))
                        		dest_RPS[i].TelefoneTomador = telefoneT;
                        	if (!DDDT.Trim().Equals(""))
                        		dest_RPS[i].DDDTomador = DDDT;
                        }
                        if (tomadorLin.Contato.Email != null)
                            dest_RPS[i].EmailTomador = tomadorLin.Contato.Email;
                    }
                }
                else  //RPS sem tomador
                {
                    // Without a tomador, CPFCNPJTomador is 0, which strAssinatura pads to fourteen
                    // zeros.
                    dest_RPS[i].CPFCNPJTomador = "0";
                }

                // Must stay after every field it reads has been set; it returns the SHA-1 hex of a
                // fixed-width layout of those fields.
                dest_RPS[i].Assinatura = strAssinatura(dest_RPS[i], dbTotalServicoRPS, dbTotalDeducoesRPS);
            }
            return dest;
        }
    
        /// <summary>
        /// Builds the ReqCancelamentoNFSe text for one NFS-e. The verification code comes from the
        /// file that BeltaroConsultarLoteRps cached under cnpj.numero, with the number passed
        /// through FunGenericas.retornaNumeroNfse. When the code cannot be found, false is
        /// returned, and the ref argument holds a ready CancelarNfseResposta error instead of the
        /// request.
        /// </summary>
        public bool ConverteCancelarNfseEnvio(
            CancelarNfseEnvio orig,
            BeltaroCancelarNfseEnvio envio,            
            ref string cancelarNfseEnvio)
        {           	
			string numero = FunGenericas.retornaNumeroNfse(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
        	string chavedsf = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + "." + numero;
            string codverificacao = "";
            if(!retornaCodigoVerificacao(chavedsf, ref codverificacao))
            {
            	cancelarNfseEnvio = codverificacao;
            	return false;
            }
            else
            {
				string codMunicipio = "";
				string codSIAFI = "";
				string JustificativaCancelamento = "Cancelamento de NFS-e";
				
				// The configured prestador city, converted to SIAFI, only chooses the
				// justification text; CodCidade in the header comes from the request's own
				// CodigoMunicipio.
				codMunicipio = FunGenericas.BuscaComplementosConfigurador(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "CodigoIBGE_Prestador");
				if(!codMunicipio.Trim().Equals(""))
					codSIAFI = Municipio.Pesquisa(Convert.ToInt32(codMunicipio));
			
				if(codSIAFI.Equals("6291"))
				{
					JustificativaCancelamento = "CPF ou CNPJ do Tomador do Servico Incorreto";
				}
				
				// The normalized number serves both as the Nota Id suffix and as NumeroNota, while
				// InscricaoMunicipal is copied as received.
				cancelarNfseEnvio =
	            "<ns1:ReqCancelamentoNFSe xmlns:ns1=\"http://localhost:8080/WsNFe2/lote\" xmlns:tipos=\"http://localhost:8080/WsNFe2/tp\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://localhost:8080/WsNFe2/lote http://localhost:8080/WsNFe2/xsd/ReqCancelamentoNFSe.xsd\">\n" +
	               "<Cabecalho>\n" +
                    "<CodCidade>" + Municipio.Pesquisa(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio) + "</CodCidade>\n" +
	                "<CPFCNPJRemetente>"+cnpj_Remetente(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item)+"</CPFCNPJRemetente>\n" +
	                "<transacao>true</transacao>\n" +
                    "<Versao>1</Versao>\n" +
                "</Cabecalho>\n"+
                "<Lote Id=\"lote:1ABCDZ\">\n" +
                "<Nota Id=\"nota:"+numero+"\">\n" +
                "<InscricaoMunicipalPrestador>"+orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal+"</InscricaoMunicipalPrestador>\n" +
                "<NumeroNota>"+numero+"</NumeroNota>\n" +
                "<CodigoVerificacao>" +codverificacao+"</CodigoVerificacao>\n" +
                "<MotivoCancelamento>" +JustificativaCancelamento+"</MotivoCancelamento>\n" +
                "</Nota>\n" +
                "</Lote>\n" +
                "</ns1:ReqCancelamentoNFSe>";
                return true;
            }
        }
    
        /// <summary>
        /// Parses the given XML and sizes dest.MensagemRetorno to the number of MensagemRetorno
        /// elements found in any namespace, then fills Codigo, Mensagem and Correcao from their
        /// children. A Codigo of E178 sets piSituacao to 2; other codes leave it untouched.
        /// </summary>
        private void ConverteListaMensagemRetorno(
            string psXmlResp,
            ListaMensagemRetorno dest, ref sbyte piSituacao)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(psXmlResp);
            XmlNodeList xnErrosLoteRps = xDoc.GetElementsByTagName("MensagemRetorno", "*");
            dest.MensagemRetorno = new tcMensagemRetorno[xnErrosLoteRps.Count];

            if (psXmlResp != null)
            {
                for (int i = 0; i < xnErrosLoteRps.Count; i++)
                {
                    XmlNode xnErroLoteRps = xnErrosLoteRps[i];
                    string Codigo = "";
                    foreach (XmlNode xnDtl in xnErroLoteRps.ChildNodes)
                    {
                        if (xnDtl.LocalName.Equals("Codigo"))
                        {
                            dest.MensagemRetorno[i] = new tcMensagemRetorno();
                            dest.MensagemRetorno[i].Codigo = xnDtl.InnerText;
                            // Verifica quando é um XML inválido 
                            Codigo = xnDtl.InnerText;
                            if (Codigo == "E178")
                                piSituacao = 2; // Consulta de lote não efetuada com a situação correta
                        }
                        if (xnDtl.LocalName.Equals("Mensagem"))
                        {
                            dest.MensagemRetorno[i].Mensagem = xnDtl.InnerText;
                        }
                        if (xnDtl.LocalName.Equals("Correcao"))
                        {
                            dest.MensagemRetorno[i].Correcao = ".";
                            // A Correcao of one character or less becomes a single dot, so "-"
                            // turns into ".".
                            if (xnDtl.InnerText.Length > 1)
                            {
                                dest.MensagemRetorno[i].Correcao = xnDtl.InnerText;
                            }
                        }
                        if (dest.MensagemRetorno[i].Codigo.Trim().Equals(""))
                            dest.MensagemRetorno[i].Codigo = "99";
                        if (dest.MensagemRetorno[i].Mensagem.Trim().Equals(""))
                            dest.MensagemRetorno[i].Mensagem = "Não foi retornada Mensagem de retorno!";
                        if (dest.MensagemRetorno[i].Correcao.Trim().Equals(""))
                            dest.MensagemRetorno[i].Correcao = "Verficar mensagem de retorno!";
                    }
                }
            }
        }
    
        /// <summary>
        /// Rebuilds the plain-text XSD error as an ABRASF error answer whose root is operacao plus
        /// Resposta. The text is split at colons; fragments equal to ERRO VALIDACAO XSD or
        /// containing the listed parser markers are dropped, and the rest are trimmed and joined
        /// with spaces. Example: ERRO VALIDACAO XSD:org.xml.sax.SAXParseException:
        /// cvc-complex-type.2.4.a: Invalid content keeps only Invalid content.
        /// </summary>
        private string MontaRespostaErro(string resp, string operacao)
        {
            string saida = "";
            char delimitador = ':';
            string[] arrayErro = resp.Split(delimitador);
            foreach (string erro in arrayErro)
            {
                if (!erro.Equals("ERRO VALIDACAO XSD") && 
                    !erro.Contains("(400)error") && 
                    !erro.Contains("org.xml.sax.SAXParseException") &&  
                    !erro.Contains("cvc-complex-type.2.4.a"))
                    saida += erro.Trim() + " ";
            }
            // Newlines inside kept fragments are removed so the message stays on one line, and
            // Escape then keeps it valid inside the XML answer.
            saida = saida.Replace("\n", "");
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<"+
                operacao +"Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaMensagemRetorno>\n<MensagemRetorno>\n<Codigo>99</Codigo>\n<Mensagem>" +
                SecurityElement.Escape(saida) + "</Mensagem>\n<Correcao>Verificar dados enviados no XML</Correcao>\n</MensagemRetorno>\n</ListaMensagemRetorno>\n</"+operacao+"Resposta>";
        }

        /// <summary>
        /// Builds the RetCancelamento confirmation from the cancel request, with CodigoCancelamento
        /// 2 and the municipality translated to SIAFI; the city reply is not consulted.
        /// </summary>
        private string MontaRetCancelamento(BeltaroCancelarNfseEnvio envio)
        {
        		
        		string numero = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
        		string CpfCnpj = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
        		// Local time without offset, formatted to the second.
        		string dataHora = System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        		
        		// The Numero uses the normalized form from retornaNumeroNfse, the same form the
        		// cancellation uses for its cache key.
        		string numeroAjustado = FunGenericas.retornaNumeroNfse(numero);
        		return 
				"<RetCancelamento>\n" +
				" <NfseCancelamento versao=\"2.00\">\n" +
				"  <Confirmacao>\n" +
				"   <Pedido>\n" +
				"    <InfPedidoCancelamento>\n" +
				"     <IdentificacaoNfse>\n" +
				"      <Numero>"+numeroAjustado+"</Numero>\n" +
				"      <CpfCnpj>\n" +
				"        <Cnpj>"+CpfCnpj+"</Cnpj>\n" +
				"      </CpfCnpj>\n" +
				"      <InscricaoMunicipal>"+envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal+"</InscricaoMunicipal>\n" +
				"      <CodigoMunicipio>"+Municipio.Pesquisa(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio)+"</CodigoMunicipio>\n" +
				"     </IdentificacaoNfse>\n" +
				"     <CodigoCancelamento>2</CodigoCancelamento>\n" +
				"    </InfPedidoCancelamento>\n" +
				"   </Pedido>\n" +
				"   <DataHora>"+dataHora+"</DataHora>\n" +
				"  </Confirmacao>\n" +
				" </NfseCancelamento>\n" +
				"</RetCancelamento>\n";
        }

        /// <summary>
        /// Keeps only digits, then splits by length. Fewer than 10 digits all go to the number with
        /// no DDD. With 10 or 11 digits, the last eight become the number and the first two,
        /// preceded by 0, the DDD. More than 11 leave both empty, and so does a null input.
        /// Example: 1234567890 gives telephone 34567890 and DDD 012.
        /// </summary>
        private void DDDtelefone(string dddTelefone, out string ddd, out string telefone)
        {
            ddd = "";
            telefone = "";

            if (dddTelefone == null)
            { }
            else
            {
                dddTelefone = FunGenericas.SoNumero(dddTelefone);
                if (dddTelefone.Length < 10)
                {
                    telefone = dddTelefone;
                }
                else if (dddTelefone.Length == 10)
                {
                    telefone = dddTelefone.Substring(dddTelefone.Length - 8, 8);
                    ddd = "0" + dddTelefone.Substring(0, 2);
                }
                else if (dddTelefone.Length == 11)
                {
                    telefone = dddTelefone.Substring(dddTelefone.Length - 8, 8);
                    ddd = "0" + dddTelefone.Substring(0, 2);
                }
            }
        }

        /// <summary>
        /// Builds a fixed-width string and returns its SHA-1 as 40 lowercase hex characters. The
        /// layout is the IM padded to 11, the series padded right to 5 (NF plus three spaces), the
        /// RPS number as 12 digits, the date as yyyyMMdd, the Tributacao name, a space,
        /// SituacaoRPS, N or S, the two 15-digit totals, CodigoAtividade padded to 10 and the
        /// tomador document padded to 14.
        /// </summary>
        public string strAssinatura(tpRPS rps, decimal pdbTotalServicoRPS, decimal pdbTotalDeducoesRPS)
        {
            string stringAssinatura = "";
            try
            {
                // The 16-character "0000000000000.00" form has the decimal separator at index 13,
                // and Remove(13,1) drops it, so 134.50 becomes 000000000013450.
                string strTotalServicoRPS = pdbTotalServicoRPS.ToString("0000000000000.00").Remove(13,1);
                string strTotalDeducoesRPS = pdbTotalDeducoesRPS.ToString("0000000000000.00").Remove(13,1);

                string strCanceladaRPS;
                // The flag after SituacaoRPS is N when TipoRecolhimento is A and S for anything
                // else. In the same layout, RPS 10 gives a number part of 000000000010.
                if (rps.TipoRecolhimento.Equals(tpTipoRecolhimento.A))strCanceladaRPS = "N"; else strCanceladaRPS = "S";

                String dadosAssinatura = rps.InscricaoMunicipalPrestador.PadLeft(11, '0') + 
                    rps.SerieRPS.ToString().PadRight(5, ' ') +
                    rps.NumeroRPS.ToString("000000000000") +
                    rps.DataEmissaoRPS.ToString("yyyyMMdd") + 
                    rps.Tributacao +
                    " " +//Situação LOTE
                    rps.SituacaoRPS + 
                    strCanceladaRPS +
                    strTotalServicoRPS +
                    strTotalDeducoesRPS +
                    rps.CodigoAtividade.PadLeft(10, '0') +
                    rps.CPFCNPJTomador.PadLeft(14, '0');
                
                
                Log.WriteLine("Dados para Assinatura:" + dadosAssinatura);
                
                SHA1 sha1 = new SHA1CryptoServiceProvider();
                byte[] data = Encoding.Default.GetBytes(dadosAssinatura);
                byte[] result = sha1.ComputeHash(data);
                foreach (byte b in result)
                {
                    // {0:x2} writes each of the 20 hash bytes as two lowercase hex digits.
                    stringAssinatura += string.Format("{0:x2}", b);
                }
                Log.WriteLine("Assinatura:" + stringAssinatura);
            }
            catch (Exception e)
            {
                // Any exception from a missing field is wrapped here with the list of fields that
                // feed the signature. That exception then reaches the conversion catch in
                // BeltaroEnviarLoteRps, which turns it into an E99 response.
                throw new Exception("Erro na geração da assinatura do XML, Verificar se os campos estão preenchidos: \n" +
                    " Inscrição Municipal Prestador, Serie RPS, Numero RPS, Data Emissão, " +
                    "Codigo Tributação, Situação RPS, Tipo Recolhimento, Valor Serviços, Valor Deduções, " +
                    "CPF/CNPJ Tomador. \n" + e.ToString());
            }
            return (stringAssinatura);
        }
    
        /// <summary>
        /// Counts ComplementoServicos entries whose RPS number equals numeroRps, ignoring series
        /// and type; 0 means the RPS gets no Itens.
        /// </summary>
        public int quantidadeServicos(BeltaroEnviarLoteRpsEnvio envio, string numeroRps)
        {
            int qtde = 0;
            for (int w = 0; w < envio.ComplementoServicos.Length; w++)
            {
                if (envio.ComplementoServicos[w].IdentificacaoRps.Numero.Equals(numeroRps))
                {
                    qtde = qtde + 1;
                }
            } 
            return qtde;
        }
        
        /// <summary>
        /// Overwrites lotes/chave with two lines, the series and the RPS number, which
        /// BeltaroConsultarLoteRps reads back with two ReadLine calls.
        /// </summary>
        private void GravaDados(string serie, string rps, string chave)
        {
            StreamWriter sw = new StreamWriter(CaminhoLote(chave));
            sw.WriteLine(serie);
            sw.WriteLine(rps);
            sw.Close();
        }
        
        /// <summary>
        /// Overwrites lotes/chave with the given text plus a line break; the readers join the lines
        /// again without separators.
        /// </summary>
        private void GravaRetornoConsulta(string resposta, string chave)
        {
            StreamWriter sw = new StreamWriter(CaminhoLote(chave));
            sw.WriteLine(resposta);
            sw.Close();
        }        

        /// <summary>
        /// Resolves chave inside the lotes folder under the current directory. Path.Combine
        /// followed by GetFullPath resolves .. segments and rooted keys, and the case-insensitive
        /// prefix check throws ArgumentException when the result lands outside the folder, for
        /// example with a key of ../x. The trailing separator on pasta keeps a sibling folder such
        /// as lotesX from passing the check.
        /// </summary>
        private static string CaminhoLote(string chave)
        {
            string pasta = Path.GetFullPath("lotes").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string caminho = Path.GetFullPath(Path.Combine(pasta, chave));
            if (!caminho.StartsWith(pasta, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Chave de arquivo fora da pasta lotes: " + chave);
            return caminho;
        }
        
        /// <summary>
        /// Returns the cached file with its line breaks removed, since lines are concatenated
        /// directly. Any exception, including a missing file or a key rejected by CaminhoLote,
        /// yields a code 99 answer whose root is operacao plus Resposta and whose message names the
        /// key.
        /// </summary>
        public string retornaConsulta(string chave, string operacao)
        {
            string resposta = "";
            try
            {
                System.IO.StreamReader sr = new System.IO.StreamReader(CaminhoLote(chave));
                string strTemp = "";
                while ((strTemp = sr.ReadLine()) != null)
                {
                    resposta += strTemp;
                }
                sr.Close();
                return resposta;
            }
            catch
            {
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<"+
                operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaMensagemRetorno>\n<MensagemRetorno>\n" +
                "<Codigo>99</Codigo>\n<Mensagem>Arquivo " + chave + " não encontrado na pasta lotes!</Mensagem>\n<Correcao>Realize nova consulta</Correcao>\n</MensagemRetorno>\n</ListaMensagemRetorno>\n</"+operacao+"Resposta>";
                return resposta;
            }
        }
        
        /// <summary>
        /// Same reading as retornaConsulta, applied to a .semsucesso marker: on success the result
        /// is the stored protocol, and on failure it is the same kind of code 99 text.
        /// </summary>
        public string retornaConsultaSemSucesso(string chaveSemSucesso, string operacao)
        {
            string resposta = "";
            try
            {
                System.IO.StreamReader sr = new System.IO.StreamReader(CaminhoLote(chaveSemSucesso));
                string strTemp = "";
                while ((strTemp = sr.ReadLine()) != null)
                {
                    resposta += strTemp;
                }
                sr.Close();
                return resposta;
            }
            catch
            {
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<"+
                operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaMensagemRetorno>\n<MensagemRetorno>\n" +
                "<Codigo>99</Codigo>\n<Mensagem>Arquivo " + chaveSemSucesso + " não encontrado na pasta lotes!</Mensagem>\n<Correcao>Realize nova consulta</Correcao>\n</MensagemRetorno>\n</ListaMensagemRetorno>\n</"+operacao+"Resposta>";
                return resposta;
            }
        }        
        
        /// <summary>
        /// Scans the cached NFS-e file line by line for the first line containing codigoverificacao
        /// in any case and strips the element tags from it, so "
        /// &lt;CodigoVerificacao&gt;AB12&lt;/CodigoVerificacao&gt;" yields AB12. This works because
        /// MontaCompNfse puts that element on a line of its own. No matching line, or an unreadable
        /// file, returns false with a CancelarNfseResposta error in msgCodverifica.
        /// </summary>
        public bool retornaCodigoVerificacao(string chave, ref string msgCodverifica)
        {
            try
            {
                System.IO.StreamReader sr = new System.IO.StreamReader(CaminhoLote(chave));
                string strTemp = "";
                while ((strTemp = sr.ReadLine()) != null)
                {
                    if (strTemp.ToLower().Contains("codigoverificacao"))
                    {
                        msgCodverifica = strTemp.Replace("<CodigoVerificacao>", "").Replace("</CodigoVerificacao>", "").Trim();
                        sr.Close();
                        return true;
                    }
                }
                sr.Close();
		msgCodverifica = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaMensagemRetorno>\n<MensagemRetorno>\n" +
                "<Codigo>99</Codigo>\n<Mensagem>Código de Verificação não encotrada no arquivo:" + chave + "!</Mensagem>\n<Correcao>Realize nova consulta</Correcao>\n</MensagemRetorno>\n</ListaMensagemRetorno>\n</CancelarNfseResposta>";
                return false;
            }
            catch
            {
                msgCodverifica = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaMensagemRetorno>\n<MensagemRetorno>\n" +
                "<Codigo>99</Codigo>\n<Mensagem>Arquivo " + chave + " não encontrado na pasta lotes!</Mensagem>\n<Correcao>Realize nova consulta</Correcao>\n</MensagemRetorno>\n</ListaMensagemRetorno>\n</CancelarNfseResposta>";
                return false;
            }
        }

       /// <summary>
       /// Reports a fractional part by splitting the current-culture text of the decimal at a
       /// comma: 2,50 gives parts[1] of 50 and returns true, and 3,00 gives 00 and returns false.
       /// Text without a comma returns false.
       /// </summary>
       private bool TemValorDecimal(decimal num)
        {
            if(num.ToString().Contains(","))
            {
                // Get from the decimal using string
                var val = num.ToString();

                // string to int
                string[] parts = val.Split(',');
                var N = int.Parse(parts[1]); // It convert the number from string to int

                if (N != 0)
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Lookup table from IBGE municipality codes to SIAFI codes and names, loaded lazily from
        /// municipios_dsf.txt in the current directory into a static list shared by all instances.
        /// Each line reads ibge;siafi;uf;nome, and lines with fewer than four fields are skipped.
        /// </summary>
        private class Municipio
        {
            public string codIbge;
            public string codSiafi;
            public string nome;
            public string uf;
            //
            private static ArrayList municipios = null;
            //
            public static void Carrega()
            {
                // Loads only once. If the file cannot be opened, municipios stays null and the
                // next Pesquisa tries again; an error in the middle of reading keeps the rows read
                // so far.
                if (municipios != null) return;
                string arquivo = "municipios_dsf.txt";
                try
                {
                    StreamReader sr = new StreamReader(arquivo);
                    municipios = new System.Collections.ArrayList();

                    // carrega a lista de municípios
                    string str;
                    while ((str = sr.ReadLine()) != null)
                    {
                        string[] aux = str.Split(';');
                        if (aux.Length < 4) continue;
                        Municipio m = new Municipio();
                        m.codIbge = aux[0].Trim();
                        m.codSiafi = aux[1].Trim();
                        m.uf = aux[2].Trim().ToUpper();
                        m.nome = aux[3].Trim().ToUpper();
                        municipios.Add(m);
                    }
                    sr.Close();
                }
                catch
                {
                    Log.WriteLine("ERRO ao carregar arquivo: " + arquivo);
                }
            }
            //
            public static string Pesquisa(int piIbge)
            {
                // Linear search comparing the stored IBGE text with piIbge.ToString(). A code not
                // in the table is returned unchanged, and an exception, such as iterating a list
                // that never loaded, returns 0; callers that apply Convert.ToUInt32 then send 0.
                if (municipios == null) Carrega();
                try
                {
                    foreach (Municipio m in municipios)
                    {
                        if (m.codIbge == piIbge.ToString())
                        {
                            return m.codSiafi;
                        }
                    }
                    return piIbge.ToString();
                }
                catch
                {
                    Log.WriteLine("ERRO na Pesquisa() de municipios: ibge: " + piIbge);
                    return "0";
                }
            } // fim Pesquisa()
            //
            public static void Pesquisa(int piIbge, out string MunicipioCodigoSiaf, out string MunicipioDescricaoSiaf)
            {
                // Unlike the other overload, this one does not call Carrega; with the table not
                // loaded, the loop throws and the outputs fall back to 0 and não identificado. A
                // code absent from a loaded table returns the IBGE code and não identificado.
                try
                {
                    foreach (Municipio m in municipios)
                    {
                        if (m.codIbge == piIbge.ToString())
                        {
                            MunicipioCodigoSiaf = m.codSiafi;
                            MunicipioDescricaoSiaf = m.nome;
                            return;
                        }
                    }
                    MunicipioCodigoSiaf = piIbge.ToString();
                    MunicipioDescricaoSiaf = "não identificado";
                }
                catch
                {
                    Log.WriteLine("ERRO na Pesquisa() de municipios: ibge: " + piIbge);
                    MunicipioCodigoSiaf = "0";
                    MunicipioDescricaoSiaf = "não identificado";
                }
            } // fim Pesquisa()
        } // fim classe Municipios
    }
}
