// Tipos ABRASF (nfse.xsd) lidos pelo plugin e envelopes de requisição que o integrador entrega ao
// plugin, no formato gerado pelo xsd.exe.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    /// <summary>
    /// This envelope is read from the request file for both lote sends and holds the ABRASF
    /// EnviarLoteRpsEnvio plus Ambiente and the complement records. The root and every child
    /// element are in the ABRASF namespace. Elements in another namespace are ignored by
    /// XmlSerializer, so their fields stay null or zero.
    /// </summary>
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroEnviarLoteRpsEnvio
    {
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public string Ambiente;
        public tcComplementoLote ComplementoLote;
        /// <summary>
        /// Repeated ComplementoRps elements sit directly under the root, one per entry, with no
        /// wrapper.
        /// </summary>
        [XmlElement("ComplementoRps")]
        public tcComplementoRps[] ComplementoRps;
        /// <summary>
        /// These are read from one ComplementoServicos element that holds ComplementoServico
        /// children.
        /// </summary>
        [XmlArrayItem("ComplementoServico", IsNullable = false)]
        public tcComplementoServico[] ComplementoServicos;
    }

    /// <summary>
    /// This envelope and the three after it each wrap only one ABRASF request. The file nests that
    /// request's element inside a root named after the envelope class.
    /// </summary>
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroConsultarLoteRpsEnvio
    {
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroConsultarNfseRpsEnvio
    {
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroConsultarNfseEnvio
    {
        /// <summary>
        /// The nested element must be named ConsultarNfseFaixaEnvio, after the field, even though
        /// the envelope class is BeltaroConsultarNfseEnvio.
        /// </summary>
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroCancelarNfseEnvio
    {
        public CancelarNfseEnvio CancelarNfseEnvio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcComplementoLote
    {
        public tcDadosPrestador DadosPrestador;
        public string NomeMunicipioPrestador;
        public string Observacao;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcComplementoRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string NomeMunicipioTomador;
        public string Observacao;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcComplementoServico
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public decimal Quantidade;
        public decimal ValorUnitario;
        public tcDadosServico Servico;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcLoteRps
    {
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// QuantidadeRps is read exactly as given; nothing in these types ties it to the number of
        /// entries in ListaRps.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// The entries come from the Rps children of a ListaRps element.
        /// </summary>
        [XmlArrayItem("Rps", IsNullable = false)]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcCpfCnpj
    {
        /// <summary>
        /// Item holds the text of whichever of Cnpj or Cpf is present, and ItemElementName records
        /// which one it was. For example, reading &lt;Cpf&gt;123&lt;/Cpf&gt; gives Item "123" and
        /// ItemElementName Cpf. When writing, the tag is chosen from ItemElementName, which
        /// defaults to Cnpj as the enum's first member.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    /// <summary>
    /// IncludeInSchema false keeps this enum out of generated schemas; it only tells the serializer
    /// which element name Item has.
    /// </summary>
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd", IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public tcDadosServico Servico;
        public tcDadosTomador Tomador;
        /// <summary>
        /// OptanteSimplesNacional keeps the number as it appears in the XML, and so do Tipo and
        /// IssRetido elsewhere; no meaning is mapped here. A value outside -128 to 127 makes
        /// deserialization fail.
        /// </summary>
        public sbyte OptanteSimplesNacional;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
        /// <summary>
        /// RpsSubstituido is null when its element is absent, unlike the value-type fields, which
        /// fall back to their defaults.
        /// </summary>
        public tcIdentificacaoRps RpsSubstituido;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public string ItemListaServico;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcValoresDeclaracaoServico
    {
        /// <summary>
        /// A missing element leaves its decimal at 0, so an absent ValorDeducoes and an explicit 0
        /// read the same.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        public decimal ValorPis;
        public decimal ValorCofins;
        public decimal ValorInss;
        public decimal ValorIr;
        public decimal ValorCsll;
        public decimal ValorIss;
        public decimal Aliquota;
        public decimal DescontoIncondicionado;
        public decimal DescontoCondicionado;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        public string Cep;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDadosPrestador
    {
        public tcIdentificacaoPrestador IdentificacaoPrestador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseFaixaEnvioFaixa
    {
        /// <summary>
        /// Only the starting number of the range is mapped; any other child of Faixa is ignored on
        /// reading.
        /// </summary>
        public string NumeroNfseInicial;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoNfse
    {
        /// <summary>
        /// Numero is kept as text, so leading zeros survive deserialization.
        /// </summary>
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }

    /// <summary>
    /// This matches the list that Rotinas.OperacaoNaoImplementada writes. MensagemRetorno children
    /// sit directly under ListaMensagemRetorno in the ABRASF namespace, each with Codigo, Mensagem
    /// and Correcao.
    /// </summary>
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ListaMensagemRetorno
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcMensagemRetorno
    {
        /// <summary>
        /// Codigo is a string, so a code such as 99 reads as the text "99".
        /// </summary>
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }
}
