// Stand-in da biblioteca nfsetipos do host NFS-e (do fabricante do host): os pedidos ABRASF, só com os membros que o plug-in lê.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    /// <summary>
    /// Declares request shapes as XmlSerializer classes: the Beltaro envelopes for sending and
    /// querying wrap a standard ABRASF request, and the sending one adds lot, RPS and service
    /// complements. tcCpfCnpj serializes its one value as a Cpf or Cnpj element, as ItemElementName
    /// says, and the XmlIgnore'd Specified flags decide whether CodigoMunicipio and
    /// DescontoIncondicionado are written and record whether they were read. The cancel request and
    /// both reply classes are empty.
    /// </summary>
    public enum ItemChoiceType { Cpf, Cnpj }

    public class tcCpfCnpj
    {
        [XmlElement("Cpf", typeof(string))]
        [XmlElement("Cnpj", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcEndereco
    {
        public string Endereco, Numero, Complemento, Bairro;
        public int CodigoMunicipio;
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf, Cep;
    }

    public class tcContato
    {
        public string Telefone, Email;
    }

    public class tcIdentificacaoRps
    {
        public string Numero, Serie;
        public sbyte Tipo;
    }

    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
    }

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos, ValorDeducoes, ValorPis, ValorCofins, ValorInss, ValorIr, ValorCsll, Aliquota, DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public string ItemListaServico, Discriminacao;
        public int CodigoMunicipio;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public tcDadosServico Servico;
        public tcDadosTomador Tomador;
        public sbyte OptanteSimplesNacional;
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcLoteRps
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int QuantidadeRps;
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public class tcComplemento
    {
        public string Nome, Valor;
    }

    public class tcDadosPrestador
    {
        public tcIdentificacaoPrestador IdentificacaoPrestador;
        public tcEndereco Endereco;
    }

    public class tcComplementoLote
    {
        [XmlElement("Complemento")]
        public tcComplemento[] Complemento;
        public tcDadosPrestador DadosPrestador;
    }

    public class tcComplementoRps
    {
        public string NomeMunicipioTomador, InscricaoEstadualTomador, Observacao;
    }

    public class tcComplementoServico
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcDadosServico Servico;
        public decimal Quantidade, ValorUnitario;
    }

    public class BeltaroEnviarLoteRpsEnvio
    {
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public tcComplementoLote ComplementoLote;
        [XmlElement("ComplementoRps")]
        public tcComplementoRps[] ComplementoRps;
        [XmlElement("ComplementoServicos")]
        public tcComplementoServico[] ComplementoServicos;
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    public class tcFaixaNfse
    {
        public string NumeroNfseInicial;
    }

    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public tcFaixaNfse Faixa;
    }

    public class BeltaroConsultarNfseEnvio
    {
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    public class BeltaroCancelarNfseEnvio { }

    public class ConsultarLoteRpsResposta { }

    public class CancelarNfseResposta { }
}
