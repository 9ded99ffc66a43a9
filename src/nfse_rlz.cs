// Proxy cliente do web service RLZ (gravaNota): a referência web do plug-in.
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace nfse_rlz
{
    /// <summary>
    /// XML web service client proxy: calls go through the inherited SoapHttpClientProtocol, which
    /// sends them to the endpoint set in its Url property.
    /// </summary>
    [WebServiceBinding(Name = "WebservicePrefeitura", Namespace = "urn:RLZ")]
    public class WebservicePrefeitura : SoapHttpClientProtocol
    {
        /// <summary>
        /// Literal, bare style: the request parameter itself is the body element paramsGravaNota,
        /// and the reply is read from the Nota element.
        /// </summary>
        [SoapDocumentMethod("urn:RLZ#gravaNota", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("Nota")]
        public Nota gravaNota([XmlElement("paramsGravaNota")] paramsGravaNota p)
        {
            // Invoke returns the reply's output values as an object array, and the first entry is
            // the method's return value.
            return (Nota)Invoke("gravaNota", new object[] { p })[0];
        }
    }

    /// <summary>
    /// XmlSerializer writes these values by member name, as Valor or Percentual.
    /// </summary>
    public enum tipoDeducao { Valor, Percentual }

    /// <summary>
    /// XmlSerializer maps each public field to an element of the same name, and the servicos array
    /// becomes a wrapper element holding Servico entries.
    /// </summary>
    public class paramsGravaNota
    {
        public string cpfcnpj, inscricao, chave, cep;
        public DateTime data;
        public string modelo, situacao, serie, fatura, orcamento, vencimento;
        public tipoDeducao tipo;
        public double pis, cofins, csll, irff, aliquota;
        public string optante, texto;
        public Servico[] servicos;
        public Contribuinte tomador;
    }

    public class Servico
    {
        public double aliquota, inss, deducao, quantidade, valor, total;
        public string atividade, codigoservico;
    }

    public class Contribuinte
    {
        public string endereco, numero, complemento, bairro, cep, cidade, uf, nome, nomefantasia, cpfcnpj, inscricao, rgie, ddd, fone, email;
    }

    public class Nota
    {
        public string numero, mensagem;
    }
}
