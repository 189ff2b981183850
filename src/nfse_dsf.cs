// Pedido de envio de lote da prefeitura (ReqEnvioLoteRPS.xsd do serviço LoteRps), no formato
// gerado pelo xsd.exe. A ordem dos campos é a ordem dos elementos no schema da prefeitura.
using System;
using System.ComponentModel;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace nfse_dsf
{
    /// <summary>
    /// Only the root element is written in the lote namespace. The Unqualified children and the
    /// child types declared with an empty namespace put Cabecalho, Lote and everything under them
    /// in no namespace.
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = "http://localhost:8080/WsNFe2/lote")]
    [XmlRoot(Namespace = "http://localhost:8080/WsNFe2/lote", IsNullable = false)]
    public class ReqEnvioLoteRPS
    {
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public ReqEnvioLoteRPSCabecalho Cabecalho;
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public tpLote Lote;
    }

    [XmlType(AnonymousType = true, Namespace = "")]
    public class ReqEnvioLoteRPSCabecalho
    {
        public uint CodCidade;
        public string CPFCNPJRemetente;
        public string RazaoSocialRemetente;
        /// <summary>
        /// XmlSerializer omits a field whose value equals its DefaultValue, so while transacao is
        /// true no transacao element is written; only false appears in the XML.
        /// </summary>
        [DefaultValue(true)]
        public bool transacao = true;
        /// <summary>
        /// DataType date writes just the calendar day (yyyy-MM-dd) and drops the time.
        /// DataEmissaoRPS has no DataType, so it is written as a full date and time.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime dtInicio;
        [XmlElement(DataType = "date")]
        public DateTime dtFim;
        public string QtdRPS;
        public decimal ValorTotalServicos;
        public decimal ValorTotalDeducoes;
        public long Versao;
        public tpMetodoEnvio MetodoEnvio;
    }

    [XmlType(Namespace = "")]
    public class tpLote
    {
        /// <summary>
        /// Each RPS is written as its own RPS element directly under Lote, with no wrapper around
        /// the list.
        /// </summary>
        [XmlElement("RPS")]
        public tpRPS[] RPS;
        [XmlAttribute]
        public string Id;
    }

    /// <summary>
    /// Null string fields are left out of the XML. Every value-type field without a Specified
    /// partner is always written, so an unset CidadeTomador goes out as 0 and an unset SituacaoRPS
    /// as N, the first member of its enum.
    /// </summary>
    [XmlType(Namespace = "")]
    public class tpRPS
    {
        public string Assinatura;
        public string InscricaoMunicipalPrestador;
        public string RazaoSocialPrestador;
        public tpTipoRPS TipoRPS;
        public tpSerieRPS SerieRPS;
        public long NumeroRPS;
        public DateTime DataEmissaoRPS;
        public tpSituacaoRPS SituacaoRPS;
        public string SerieRPSSubstituido;
        public long NumeroRPSSubstituido;
        /// <summary>
        /// NumeroRPSSubstituido is written only while this flag is true, and the flag itself never
        /// reaches the XML. NumeroNFSeSubstituidaSpecified and TributavelSpecified work the same
        /// way for their fields.
        /// </summary>
        [XmlIgnore]
        public bool NumeroRPSSubstituidoSpecified;
        public long NumeroNFSeSubstituida;
        [XmlIgnore]
        public bool NumeroNFSeSubstituidaSpecified;
        public string DataEmissaoNFSeSubstituida;
        public byte SeriePrestacao;
        public string InscricaoMunicipalTomador;
        public string CPFCNPJTomador;
        public string RazaoSocialTomador;
        public string TipoLogradouroTomador;
        public string LogradouroTomador;
        public string NumeroEnderecoTomador;
        public string ComplementoEnderecoTomador;
        public string TipoBairroTomador;
        public string BairroTomador;
        public uint CidadeTomador;
        public string CidadeTomadorDescricao;
        public string CEPTomador;
        public string EmailTomador;
        public string CodigoAtividade;
        public string CodigoServico;
        public decimal AliquotaAtividade;
        public tpTipoRecolhimento TipoRecolhimento;
        public uint MunicipioPrestacao;
        public string MunicipioPrestacaoDescricao;
        public tpOperacao Operacao;
        public tpTributacao Tributacao;
        public decimal ValorPIS;
        public decimal ValorCOFINS;
        public decimal ValorINSS;
        public decimal ValorIR;
        public decimal ValorCSLL;
        public decimal AliquotaPIS;
        public decimal AliquotaCOFINS;
        public decimal AliquotaINSS;
        public decimal AliquotaIR;
        public decimal AliquotaCSLL;
        public string DescricaoRPS;
        public string DDDPrestador;
        public string TelefonePrestador;
        public string DDDTomador;
        public string TelefoneTomador;
        /// <summary>
        /// The entries go inside one Itens element, with one Item child per entry.
        /// </summary>
        [XmlArrayItem("Item", IsNullable = false)]
        public tpItens[] Itens;
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = "")]
    public class tpItens
    {
        public string DiscriminacaoServico;
        public decimal Quantidade;
        public decimal ValorUnitario;
        public decimal ValorTotal;
        public tpItemTributavel Tributavel;
        [XmlIgnore]
        public bool TributavelSpecified;
    }

    /// <summary>
    /// XmlSerializer writes each enum member as its own name, so these letters are the exact text
    /// put in the XML. tpMetodoEnvio, tpTipoRPS, tpSerieRPS and tpOperacao each have a single
    /// member and so allow only one value.
    /// </summary>
    public enum tpMetodoEnvio
    {
        WS,
    }

    public enum tpTipoRPS
    {
        RPS,
    }

    public enum tpSerieRPS
    {
        NF,
    }

    public enum tpSituacaoRPS
    {
        N,
        C,
    }

    public enum tpTipoRecolhimento
    {
        A,
        R,
    }

    public enum tpOperacao
    {
        A,
    }

    public enum tpTributacao
    {
        C,
        E,
        H,
        T,
    }

    public enum tpItemTributavel
    {
        S,
        N,
    }
}
