/*
 * Turns a batch of RPS into one paramsGravaNota, sends it through the nfse_rlz gravaNota web
 * service call, and records the outcome as small text files in a "lotes" folder under the
 * process's working directory. The query methods make no web service call: they rebuild response
 * XML from those files, found by taxpayer document plus note number, or by taxpayer document plus
 * RPS number and series. A query therefore only finds data after a send for the same RPS or note
 * has written its file to that directory. The synchronous send runs the send and then the lot
 * query, using the note number that the send put in the Protocolo tag.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.IO;
using System.Net.Mail;
using System.Net.Security;

using System.Xml;
using System.Xml.Serialization;

namespace plugins
{
    public class plugin_rlz : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Value handed back by Versao; VERSAO is only written to the log at the start of each
        /// operation.
        /// </summary>
        private const string VERSAONOVA = "7";
        private const string VERSAO = "v7 26/09/2025";
        private const string NAMESPACE = "";

        /// <summary>
        /// Gives the caller the plugin version through the ref parameter; this method reads nothing
        /// else.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = plugin_rlz.VERSAONOVA;
        }

        /// <summary>
        /// Fills both endpoints through ref parameters; which one is passed back in as url to the
        /// send methods is decided by the caller.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        { 
            producao = "http://200.144.17.34/amfphp/services/RLZ/webservice/server.php";
            homologacao = "http://saturno.rlz.com.br:3080/amfphp/services/RLZ/webservice/MUNICIPIO.php";
        }

        /// <summary>
        /// Looks for a lot complement whose name is "chaveconfigurador" in any letter case and
        /// returns its value. All entries are scanned without stopping, so when two match, the
        /// later one wins. The result is an empty string when ComplementoLote is null or nothing
        /// matches. Each value found is written to the log.
        /// </summary>
        public static string buscaChaveConfigurador(nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            string chaveConfigurador = "";

            if (envio.ComplementoLote != null)
            {
                for (int i = 0; i < envio.ComplementoLote.Complemento.Length; i++)
                {
                    if (envio.ComplementoLote.Complemento[i].Nome.ToLower() == "chaveconfigurador")
                    {
                        chaveConfigurador = envio.ComplementoLote.Complemento[i].Valor;
                        nfsecomum.Log.WriteLine("Chave no Configurador: " + chaveConfigurador);
                    }
                }
            }
            return chaveConfigurador;
        }

        /// <summary>
        /// Has the RemoteCertificateValidationCallback signature: it accepts the server certificate
        /// only when the TLS handshake reported no policy errors, and logs the certificate's
        /// subject first.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            nfsecomum.Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Splits a phone text into area code and number. Brackets, dashes, dots and spaces are
        /// removed. From the end of what is left, the two characters starting ten from the end
        /// become the DDD and the last eight become the number. For example, "(11) 3456-7890"
        /// becomes "1134567890", giving ddd "11" and fone "34567890". At least ten characters must
        /// be left after cleaning, or Substring throws ArgumentOutOfRangeException.
        /// </summary>
        public void EditaTelefone(string buf, ref string ddd, ref string fone)
        {
            string tel;
            string pddd;

            tel = buf.Trim();
            tel = tel.Replace("(", "").Replace(")", "").Replace("-", "").Replace(".", "").Replace(" ", "");
            pddd = tel.Substring(tel.Length - 10, 2);
            tel = tel.Substring(tel.Length - 8, 8);
            ddd = pddd;
            fone = tel;
        }

        /// <summary>
        /// Removes "/", "." and "-" and left-pads with zeros to 14 characters. For example,
        /// "1.234/0001-55" becomes "1234000155" (10 characters) and then "00001234000155". Longer
        /// input is returned without trimming.
        /// </summary>
        public static string EditaCnpj(string buf)
        {
            buf = buf.Replace("/", "").Replace(".", "").Replace("-", "");

            string zerosCnpj = "00000000000000";
            if (buf.Length < 14)
                buf = zerosCnpj.Substring(0, (14 - buf.Length)) + buf;

            return buf;
        }

        /// <summary>
        /// Left-pads to 11 characters and formats as three groups of three digits and a final pair.
        /// For example, "1234567890" becomes "01234567890" and then "012.345.678-90". Separators
        /// are not removed first, and input longer than 11 characters keeps only its first 11.
        /// </summary>
        public static string EditaCpf(string buf)
        {
            string zerosCpf = "00000000000";
            if (buf.Length < 11)
                buf = zerosCpf.Substring(0, (11 - buf.Length)) + buf;
            return buf.Substring(0, 3) + "." + buf.Substring(3, 3) + "." + buf.Substring(6, 3) + "-" + buf.Substring(9, 2);
        }

        /// <summary>
        /// Sends the lot and always sets resposta, to either an EnviarLoteRpsResposta with the note
        /// number or an E98 error. It also writes the "lotes" files that the query methods read
        /// back later. The two configuration flags are read for the lot's CpfCnpj before anything
        /// is sent.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            string habilitaTls12 = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "protocoloTls12");

            nfsecomum.Log.WriteLine("plugin_rlz BeltaroEnviarLoteRps " + VERSAO);

            // The converter collapses the whole lot into one request object; see
            // ConverteEnviarLoteRpsEnvio for which RPS supplies each field.
            nfse_rlz.paramsGravaNota p = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio, envio);

            // 512000 is only the stream's starting capacity; the stream grows if the XML is
            // larger.
            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer_nfse = new System.Xml.Serialization.XmlSerializer(typeof(nfse_rlz.paramsGravaNota));
            serializer_nfse.Serialize(stream, p);
            // The serializer leaves the position at the end, so the stream is rewound before its
            // whole length is copied into the buffer.
            stream.Seek(0, SeekOrigin.Begin);

            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, (int)stream.Length);

            String env = UTF8Encoding.UTF8.GetString(buffer);
            // A default DateTime in vencimento serializes as the first instant of year one; that
            // exact text is replaced by the all-zero date text used elsewhere in this class.
            env = env.Replace("<vencimento>0001-01-01T00:00:00</vencimento>", "<vencimento>0000-00-00</vencimento>");

            // With the TagServico configuration set to "sim" (any case), Servico elements are
            // renamed to lower case before the XML is read back.
            if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "TagServico").ToLower() == "sim")
                env = env.Replace("<Servico>", "<servico>").Replace("</Servico>", "</servico>");

            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + env);

            stream = new MemoryStream(512000);
            buffer = System.Text.Encoding.UTF8.GetBytes(env);
            stream.Write(buffer, 0, buffer.Length);
            stream.Seek(0, SeekOrigin.Begin);

            // The edited text is deserialized back into p, so a change made on the text only
            // reaches gravaNota if the XmlSerializer mapping of paramsGravaNota accepts it.
            serializer_nfse = new System.Xml.Serialization.XmlSerializer(typeof(nfse_rlz.paramsGravaNota));
            p = (nfse_rlz.paramsGravaNota)serializer_nfse.Deserialize(stream);

            // ServicePointManager.SecurityProtocol is process-wide, so turning on TLS 1.2 here
            // also affects later connections made by the process, not just this call.
            if (habilitaTls12.Equals("sim", StringComparison.OrdinalIgnoreCase))
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            nfse_rlz.WebservicePrefeitura f = new nfse_rlz.WebservicePrefeitura();
            f.Url = url;
            nfse_rlz.Nota resp = f.gravaNota(p);

            // The typed reply is serialized back to XML so that it can be logged and searched by
            // element name, independent of the reply class's layout.
            stream = new MemoryStream();
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_rlz.Nota));
            serializer.Serialize(stream, resp);
            stream.Seek(0, SeekOrigin.Begin);
            buffer = new byte[stream.Length];
            stream.Read(buffer, 0, (int)stream.Length);
            String resposta1 = UTF8Encoding.UTF8.GetString(buffer);

            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + resposta1);

            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(resposta1);

                // The namespace "*" matches a numero element in any namespace. Finding at least
                // one is what counts as an issued note; the first one's text is used as the note
                // number.
                XmlNodeList notaList = doc.GetElementsByTagName("numero", "*");

                if (notaList != null && notaList.Count > 0)
                {
                    nfsecomum.Log.WriteLine("Nota efetivada");

                    // The folder is relative to the working directory; the query methods open
                    // files at the same relative path.
                    if (!System.IO.Directory.Exists("lotes"))
                        System.IO.Directory.CreateDirectory("lotes");

                    // This file is found by taxpayer document plus note number, for example
                    // "111.150". BeltaroConsultarLoteRps and BeltaroConsultarNfse read it.
                    string nomeArqLoteRetorno = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + notaList[0].InnerText;
                    DateTime agora = DateTime.Now;

                    // Record layout shared with the readers, one value per line: RPS number parsed
                    // as Int64 (so "000042" is written as 42), series, type, RPS emission date,
                    // local time of this send, then the note number twice.
                    StreamWriter f1 = new StreamWriter("lotes\\" + nomeArqLoteRetorno);
                    f1.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    f1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    f1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                    f1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                    f1.WriteLine(agora.ToString("yyyy-MM-ddTHH:mm:ss"));
                    f1.WriteLine(notaList[0].InnerText);
                    f1.WriteLine(notaList[0].InnerText);
                    f1.Close();

                    // Second copy, found by document, RPS number without leading zeros, and
                    // series, for example "111.42.A". BeltaroConsultarNfseRps reads it, and the
                    // error paths below write E98 records under the same name.
                    nomeArqLoteRetorno = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero) + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;

                    f1 = new StreamWriter("lotes\\" + nomeArqLoteRetorno);
                    f1.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    f1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    f1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                    f1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                    f1.WriteLine(agora.ToString("yyyy-MM-ddTHH:mm:ss"));
                    f1.WriteLine(notaList[0].InnerText);
                    f1.WriteLine(notaList[0].InnerText);
                    f1.Close();

                    // The name is rebuilt from the same values as the first file, so this write
                    // replaces that file with identical content.
                    nomeArqLoteRetorno = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + notaList[0].InnerText;

                    f1 = new StreamWriter("lotes\\" + nomeArqLoteRetorno);
                    f1.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    f1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    f1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                    f1.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                    f1.WriteLine(agora.ToString("yyyy-MM-ddTHH:mm:ss"));
                    f1.WriteLine(notaList[0].InnerText);
                    f1.WriteLine(notaList[0].InnerText);
                    f1.Close();

                    // Both NumeroLote and Protocolo carry the note number.
                    // BeltaroEnviarLoteRpsSincrono takes the Protocolo text as the name of the
                    // file to read, and DataRecebimento repeats the RPS emission date.
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + notaList[0].InnerText +
                        "</NumeroLote><DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") +
                        "</DataRecebimento><Protocolo>" + notaList[0].InnerText + "</Protocolo></EnviarLoteRpsResposta>";
                }
                else
                {
                    // No numero element means the service refused the note. The refusal is stored
                    // under the RPS-keyed name, so BeltaroConsultarNfseRps can report it later.
                    nfsecomum.Log.WriteLine("Nota com erro");

                    string nomeArqLoteRetorno = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero) + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;

                    if (!System.IO.Directory.Exists("lotes"))
                        System.IO.Directory.CreateDirectory("lotes");
                    StreamWriter f1 = new StreamWriter("lotes\\" + nomeArqLoteRetorno);
                    XmlNodeList notas = doc.GetElementsByTagName("Nota", "*");
                    int a1 = 0, a2 = 0;
                    String dados = "";

                    // An error record starts with the marker E98, and the message is on the second
                    // line. BeltaroConsultarNfseRps tests the first line for this marker.
                    f1.WriteLine("E98");
                    if (notas != null && notas.Count > 0)
                    {
                        // The message is taken by plain text search between the mensagem tags. The
                        // offset 10 is the length of "<mensagem>", so for "<mensagem>X</mensagem>"
                        // the substring starts just after the opening tag and spans up to the
                        // closing tag. The first Nota element is searched when present; otherwise
                        // the whole reply is.
                        String propriedade = notas[0].InnerXml;
                        a1 = propriedade.IndexOf("<mensagem>");
                        a2 = propriedade.IndexOf("</mensagem>");
                        dados = propriedade.Substring(a1 + 10, a2 - (a1 + 10));
                        f1.WriteLine(dados);
                    }
                    else
                    {
                        a1 = resposta1.IndexOf("<mensagem>");
                        a2 = resposta1.IndexOf("</mensagem>");
                        dados = resposta1.Substring(a1 + 10, a2 - (a1 + 10));
                        f1.WriteLine(dados);
                    }
                    f1.Close();
                    // Same error shape that the query methods expect, with the extracted text
                    // copied into Mensagem without escaping.
                    resposta = "<EnviarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>"
                        + dados + "</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
            }
            catch (Exception e)
            {
                // Reached when the reply isn't well-formed XML, or when any step in the try block
                // throws, including file writes. The message is then taken from the raw reply text
                // in the same way, and an E98 record is written under the RPS-keyed name.
                nfsecomum.Log.WriteLine("Nota com erro 2: catch" + e.Message);

                string nomeArqLoteRetorno = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero) + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;

                if (!System.IO.Directory.Exists("lotes"))
                    System.IO.Directory.CreateDirectory("lotes");
                StreamWriter f1 = new StreamWriter("lotes\\" + nomeArqLoteRetorno);
                int a1 = resposta1.IndexOf("<mensagem>");
                int a2 = resposta1.IndexOf("</mensagem>");
                string dados = resposta1.Substring(a1 + 10, a2 - (a1 + 10));
                f1.WriteLine("E98");
                f1.WriteLine(dados);
                f1.Close();
                resposta = "<EnviarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>" + dados + "</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Runs the send and then answers as a lot query, so the caller gets a
        /// ConsultarLoteRpsResposta in both outcomes. The tentativas and intervalo parameters
        /// aren't read here, and there is no waiting between the two steps.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url,
            X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_rlz BeltaroEnviarLoteRpsSincrono " + VERSAO);

            BeltaroEnviarLoteRps( envio, url,  certificado, ref resposta);

            // The error responses built by the send have no Protocolo tag. Renaming the root and
            // closing tags is enough to turn them into the query's response shape.
            if (!resposta.Contains("<Protocolo>"))
            {
                resposta = resposta.Replace("EnviarLoteRpsResposta", "ConsultarLoteRpsResposta");
            }
            else
            {
                // 11 is the length of "<Protocolo>". For "<Protocolo>150</Protocolo>", the
                // substring between the tags is "150", the note number written by the send.
                int pInicio = resposta.IndexOf("<Protocolo>") + 11;
                int pFinal = resposta.IndexOf("</Protocolo>");
                string protocolo = resposta.Substring(pInicio, (pFinal - pInicio));

                // Gera o envio para consultar o lote
                nfsetipos.BeltaroConsultarLoteRpsEnvio envioConsultarLoteRps = new nfsetipos.BeltaroConsultarLoteRpsEnvio();
                // The query request carries the same CpfCnpj item and choice as the lot, so the
                // file name it builds matches the one the send wrote.
                envioConsultarLoteRps.ConsultarLoteRpsEnvio = new nfsetipos.ConsultarLoteRpsEnvio();
                envioConsultarLoteRps.ConsultarLoteRpsEnvio.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                envioConsultarLoteRps.ConsultarLoteRpsEnvio.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                envioConsultarLoteRps.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
                envioConsultarLoteRps.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName;
                envioConsultarLoteRps.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
                envioConsultarLoteRps.ConsultarLoteRpsEnvio.Protocolo = protocolo;

                // Pesquisa pelo protocolo enviado anteriormente
                BeltaroConsultarLoteRps(envioConsultarLoteRps,url,certificado,ref resposta);
            }
        }

        /// <summary>
        /// Answers from the file named by taxpayer document and protocol, for example "111.150",
        /// with no web service call. A missing file makes StreamReader throw FileNotFoundException.
        /// Lines missing from a short file read as null and appear as empty text in the XML.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio,
            string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_rlz BeltaroConsultarLoteRps " + VERSAO);

            string nomeArqLoteRetorno = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo;
            StreamReader f = new StreamReader("lotes\\" + nomeArqLoteRetorno);
            string numeroRps = f.ReadLine();
            string serieRps = f.ReadLine();
            string tipoRps = f.ReadLine();
            string dataEmissao = f.ReadLine();
            string dataEmissaoRetorno = f.ReadLine();
            string loteRetorno = f.ReadLine();
            string nota = f.ReadLine();
            f.Close();

            // Situacao is fixed at 4 and Status at 0. The note number appears both as Numero and
            // as CodigoVerificacao, and the send time fills both DataEmissao of the note and
            // Competencia.
            resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse><Numero>" + loteRetorno + "</Numero><CodigoVerificacao>"
                + nota + "</CodigoVerificacao><DataEmissao>" + dataEmissaoRetorno
                + "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>"
                + numeroRps + "</Numero><Serie>" + serieRps + "</Serie><Tipo>" + tipoRps
                + "</Tipo></IdentificacaoRps><DataEmissao>" + dataEmissao + "</DataEmissao> <Status>0</Status></Rps><Competencia>"
                + dataEmissaoRetorno + "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
        }

        /// <summary>
        /// Builds the RPS-keyed file name the same way the send does, with the RPS number parsed as
        /// Int64. A request for "000042" series "A" therefore opens "111.42.A".
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio,
            string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_rlz BeltaroConsultarNfseRps " + VERSAO);

            string nomeArqLoteRetorno = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." +
                Int64.Parse(envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero) + "." +
                envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;

            StreamReader f = new StreamReader("lotes\\" + nomeArqLoteRetorno);
            string numeroRps = f.ReadLine();
            string serieRps = f.ReadLine();
            string tipoRps = f.ReadLine();
            string dataEmissao = f.ReadLine();
            string dataEmissaoRetorno = f.ReadLine();
            string loteRetorno = f.ReadLine();
            string nota = f.ReadLine();
            f.Close();

            // For an E98 record the second line holds the refusal message, so it is returned as an
            // error instead of a note.
            if (numeroRps == "E98")
            {
                resposta = "<ConsultarNfseRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>" + serieRps + "</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                return;
            }

            resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse><Numero>"
                + loteRetorno + "</Numero><CodigoVerificacao>" + nota + "</CodigoVerificacao><DataEmissao>" + dataEmissaoRetorno 
                + "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>"
                + numeroRps + "</Numero><Serie>" + serieRps + "</Serie><Tipo>" + tipoRps
                + "</Tipo></IdentificacaoRps><DataEmissao>" + dataEmissao + "</DataEmissao> <Status>0</Status></Rps><Competencia>" 
                + dataEmissaoRetorno + "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";
        }

        /// <summary>
        /// Answers a range query from the note-keyed file, using only the range's initial number.
        /// The final number isn't read, so at most one note is returned.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio,
            string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_rlz BeltaroConsultarNfse " + VERSAO);

            // A nota às vezes vem como numero longo
            string nfeInicio = envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Trim().Length > 11
    ? envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Substring(4)
    : envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;

            string nomeArqLoteRetorno = $"{envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item}.{int.Parse(nfeInicio)}";

            StreamReader f = new StreamReader("lotes\\" + nomeArqLoteRetorno);
            string numeroRps = f.ReadLine();
            string serieRps = f.ReadLine();
            string tipoRps = f.ReadLine();
            string dataEmissao = f.ReadLine();
            string dataEmissaoRetorno = f.ReadLine();
            string loteRetorno = f.ReadLine();
            string nota = f.ReadLine();
            f.Close();

            // Same note body as the lot query, but wrapped in ListaNfse under a
            // ConsultarNfseFaixaResposta root.
            resposta =
                "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                "<ListaNfse><CompNfse><Nfse><InfNfse><Numero>" + loteRetorno +
                "</Numero><CodigoVerificacao>" + nota +
                "</CodigoVerificacao><DataEmissao>" + dataEmissaoRetorno +
                "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" +
                numeroRps + "</Numero><Serie>" + serieRps + "</Serie><Tipo>" + tipoRps +
                "</Tipo></IdentificacaoRps><DataEmissao>" + dataEmissao +
                "</DataEmissao> <Status>0</Status></Rps><Competencia>" + dataEmissaoRetorno +
                "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarNfseFaixaResposta>";
        }

        /// <summary>
        /// No web service call is made here; the response is whatever
        /// nfsecomum.Rotinas.OperacaoNaoImplementada returns for "CancelarNfse".
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url,
            X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_rlz BeltaroCancelarNfse " + VERSAO);

            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("CancelarNfse");
        }

        private void ConsultarSituacaoLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
        }

        /// <summary>
        /// Maps the generic lot onto the single request that gravaNota takes. The loop runs
        /// QuantidadeRps times over the same dest, so each pass overwrites the previous one. Only
        /// data and the tomador city read index i, and most other fields read ListaRps[0] or
        /// ComplementoRps[0]. The municipality codes gathered along the way decide dest.cep at the
        /// end of each pass.
        /// </summary>
        private nfse_rlz.paramsGravaNota ConverteEnviarLoteRpsEnvio(nfsetipos.EnviarLoteRpsEnvio orig, nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            string cepPrestador = null, cepTomador = null;
            Int32 codigoMunicipioPrestador = 0, codigoMunicipioTomador = 0, codigoMunicipioServico = 0;

            nfse_rlz.paramsGravaNota dest = new nfse_rlz.paramsGravaNota();

            for (int i = 0; i < orig.LoteRps.QuantidadeRps; i++)
            {
                nfsetipos.tcInfRps rps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;

                // Provider identity and address come from the lot complement, not from the RPS, so
                // ComplementoLote and its DadosPrestador must be present.
                dest.cpfcnpj = envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item;
                dest.inscricao = envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.InscricaoMunicipal;
                dest.chave = buscaChaveConfigurador(envio);
                cepPrestador = envio.ComplementoLote.DadosPrestador.Endereco.Cep;
                codigoMunicipioPrestador = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;

                dest.data = rps.DataEmissao;
                dest.modelo = "Eletrônica";
                dest.situacao = "Emitida";
                dest.serie = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                dest.fatura = "";
                dest.orcamento = dest.fatura;
                // The due date is sent as a fixed all-zero text; the send method rewrites the
                // default-date form into the same text after serializing.
                dest.vencimento = "0000-00-00";

                nfsetipos.tcValoresDeclaracaoServico valores = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores;

                // The tipo value set here selects the branch below. With Valor, the four withheld
                // taxes are copied as absolute amounts; the Percentual branch would send them as a
                // percentage of the net value.
                dest.tipo = nfse_rlz.tipoDeducao.Valor;

                // Net value is ValorServicos minus both discounts, for example 100.00 - 10.00 - 0
                // = 90.00. It is only used as the divisor in the percentage branch.
                Decimal valorLiquido = valores.ValorServicos - valores.DescontoIncondicionado - valores.DescontoCondicionado;
                if (dest.tipo == nfse_rlz.tipoDeducao.Percentual)
                {
                    // ToString("N2") and back rounds to two decimals through the current culture's
                    // number format. A PIS of 0.585 on a net value of 90.00 becomes 0.59, and then
                    // 0.59 * 100 / 90 gives 0.66 percent. A zero or negative amount is copied
                    // without dividing.
                    Decimal valorPis = Convert.ToDecimal(valores.ValorPis.ToString("N2"));
                    if (valorPis > 0)
                    {
                        dest.pis = Convert.ToDouble(((valorPis * 100) / valorLiquido).ToString("N2"));
                    }
                    else
                    {
                        dest.pis = Convert.ToDouble(valorPis.ToString("N2"));
                    }
                    Decimal valorCofins = Convert.ToDecimal(valores.ValorCofins.ToString("N2"));
                    if (valorCofins > 0)
                    {
                        dest.cofins = Convert.ToDouble(((valorCofins * 100) / valorLiquido).ToString("N2"));
                    }
                    else
                    {
                        dest.cofins = Convert.ToDouble(valorCofins.ToString("N2"));
                    }
                    Decimal valorCsll = Convert.ToDecimal(valores.ValorCsll.ToString("N2"));
                    nfsecomum.Log.WriteLine("valorCsll = " + valorCsll);
                    if (valorCsll > 0)
                    {
                        dest.csll = Convert.ToDouble(((valorCsll * 100) / valorLiquido).ToString("N2"));
                    }
                    else
                    {
                        dest.csll = Convert.ToDouble(valorCsll.ToString("N2"));
                    }
                    Decimal valorIrff = Convert.ToDecimal(valores.ValorIr.ToString("N2"));
                    if (valorIrff > 0)
                    {
                        dest.irff = Convert.ToDouble(((valorIrff * 100) / valorLiquido).ToString("N2"));
                    }
                    else
                    {
                        dest.irff = Convert.ToDouble(valorIrff.ToString("N2"));
                    }
                }
                else
                {
                    dest.pis = Convert.ToDouble(valores.ValorPis);
                    dest.cofins = Convert.ToDouble(valores.ValorCofins);
                    dest.csll = Convert.ToDouble(valores.ValorCsll);
                    dest.irff = Convert.ToDouble(valores.ValorIr);
                }

                // The Simples Nacional flag becomes the text "Sim" only for value 1; any other
                // value sends "Não".
                if (orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.OptanteSimplesNacional == 1)
                {
                    dest.optante = "Sim";
                }
                else
                    dest.optante = "Não";

                dest.texto = envio.ComplementoRps[0].Observacao;

                // Services are matched to the first RPS by equal number, series and type. A first
                // pass counts the matches so that the array has exactly that size, and a second
                // pass fills it in the same order.
                int qtdServicos = 0;
                nfsetipos.tcInfDeclaracaoPrestacaoServico infDeclaracaoPrestacaoServico =
                    orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;

                // The guard tests ComplementoRps but then iterates ComplementoServicos, so the
                // loops need ComplementoServicos to be non-null whenever ComplementoRps is.
                if (envio.ComplementoRps != null)
                {
                    for (int j = 0; j < envio.ComplementoServicos.Length; j++)
                    {
                        // Garantir que o complemento de serviço pertence ao rps atual
                        if (envio.ComplementoServicos[j].IdentificacaoRps.Numero.Equals(infDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero)
                            && envio.ComplementoServicos[j].IdentificacaoRps.Serie.Equals(infDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie)
                            && envio.ComplementoServicos[j].IdentificacaoRps.Tipo.Equals(infDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo))
                            qtdServicos++;
                    }
                }
                dest.servicos = new nfse_rlz.Servico[qtdServicos];

                qtdServicos = 0;
                if (envio.ComplementoRps != null)
                {
                    for (int j = 0; j < envio.ComplementoServicos.Length; j++)
                    {
                        // Garantir que o complemento de serviço pertence ao rps atual
                        if (envio.ComplementoServicos[j].IdentificacaoRps.Numero.Equals(infDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero)
                            && envio.ComplementoServicos[j].IdentificacaoRps.Serie.Equals(infDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie)
                            && envio.ComplementoServicos[j].IdentificacaoRps.Tipo.Equals(infDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo))
                        {
                            dest.servicos[qtdServicos] = new nfse_rlz.Servico();
                            
                            // The rate is stored on each service and also on the header. With
                            // several services, the header keeps the rate of the last matching
                            // one.
                            Double aliquota = Convert.ToDouble(envio.ComplementoServicos[j].Servico.Valores.Aliquota.ToString("N2"));
                            dest.servicos[qtdServicos].aliquota = aliquota;
                            dest.aliquota = aliquota;
                            
                            // INSS is sent as a percentage of that service's own ValorServicos.
                            // For example, 11.00 on 100.00 gives 11.00; a zero amount is copied
                            // without dividing.
                            Decimal valorInss = Convert.ToDecimal(envio.ComplementoServicos[j].Servico.Valores.ValorInss.ToString("N2"));
                            if (valorInss > 0)
                            {
                                dest.servicos[qtdServicos].inss = Convert.ToDouble(((valorInss * 100) / envio.ComplementoServicos[j].Servico.Valores.ValorServicos).ToString("N2"));
                            }
                            else
                            {
                                dest.servicos[qtdServicos].inss = Convert.ToDouble(valorInss.ToString("N2"));
                            }

                            Double valorDeducoes = Convert.ToDouble(envio.ComplementoServicos[j].Servico.Valores.ValorDeducoes.ToString("N2"));
                            dest.servicos[qtdServicos].deducao = valorDeducoes;
                            dest.servicos[qtdServicos].atividade = envio.ComplementoServicos[j].Servico.Discriminacao;
                            dest.servicos[qtdServicos].codigoservico = envio.ComplementoServicos[j].Servico.ItemListaServico;
                            dest.servicos[qtdServicos].quantidade = Convert.ToDouble(envio.ComplementoServicos[j].Quantidade.ToString("N2"));
                            Double valorServicos = Convert.ToDouble(envio.ComplementoServicos[j].Servico.Valores.ValorServicos.ToString("N2"));
                            dest.servicos[qtdServicos].valor = valorServicos;
                            // By default, total is the gross value minus deductions, for example
                            // 100.00 - 15.00 = 85.00, and valor is the gross value.
                            dest.servicos[qtdServicos].total = valorServicos - valorDeducoes;

                            // When an unconditional discount is present on the service, quantity
                            // is forced to 1, deductions are left out of total, and valor equals
                            // the gross value. The unit-price override below is then skipped.
                            if (envio.ComplementoServicos[j].Servico.Valores.DescontoIncondicionadoSpecified &&
                                envio.ComplementoServicos[j].Servico.Valores.DescontoIncondicionado > 0)
                            {
                                dest.servicos[qtdServicos].quantidade = 1;
                                dest.servicos[qtdServicos].total = valorServicos;
                                dest.servicos[qtdServicos].valor = dest.servicos[qtdServicos].total;
                            }

                            // For quantities other than 1, valor is the unit price instead of the
                            // gross amount. For quantity 3 and unit price 30.00, valor is 30.00,
                            // while total stays 90.00 minus deductions.
                            if (dest.servicos[qtdServicos].quantidade != 1)
                            {
                                Double unitNf = Convert.ToDouble(envio.ComplementoServicos[j].ValorUnitario.ToString("N2"));
                                dest.servicos[qtdServicos].valor = unitNf;
                            }

                            // Only the last matching service's municipality is kept; it decides
                            // dest.cep after the tomador is read.
                            codigoMunicipioServico = envio.ComplementoServicos[j].Servico.CodigoMunicipio;

                            qtdServicos++;
                        }
                    }
                }

                // A Contribuinte is always attached, even if empty, so the serialized request has
                // a tomador element when the RPS has none.
                dest.tomador = new nfse_rlz.Contribuinte();

                if (infDeclaracaoPrestacaoServico.Tomador != null)
                {
                    nfsetipos.tcDadosTomador tomador = infDeclaracaoPrestacaoServico.Tomador;

                    if (tomador.Endereco != null)
                    {
                        dest.tomador.endereco = tomador.Endereco.Endereco;
                        dest.tomador.numero = tomador.Endereco.Numero;
                        dest.tomador.complemento = tomador.Endereco.Complemento;
                        dest.tomador.bairro = tomador.Endereco.Bairro;
                        dest.tomador.cep = tomador.Endereco.Cep;
                        cepTomador = tomador.Endereco.Cep;
                        // The tomador municipality stays 0 unless CodigoMunicipioSpecified is set,
                        // and it feeds the CEP choice at the end of the pass.
                        if (tomador.Endereco.CodigoMunicipioSpecified)
                            codigoMunicipioTomador = tomador.Endereco.CodigoMunicipio;

                        // The city name comes from the complement at the same index as the current
                        // RPS, and only when that complement exists.
                        if ((envio.ComplementoRps != null) && (envio.ComplementoRps.Length > i))
                        {
                            dest.tomador.cidade = envio.ComplementoRps[i].NomeMunicipioTomador;
                        }
                        dest.tomador.uf = tomador.Endereco.Uf;
                    }

                    dest.tomador.nome = tomador.RazaoSocial;
                    // The trade-name field repeats the company name for a CNPJ tomador and is left
                    // empty for a CPF or a missing identification.
                    if (tomador.IdentificacaoTomador != null && tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj)
                    {
                        dest.tomador.nomefantasia = tomador.RazaoSocial;
                    }
                    else
                        dest.tomador.nomefantasia = "";

                    if (tomador.IdentificacaoTomador != null)
                    {
                        if (tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj)
                            dest.tomador.cpfcnpj = tomador.IdentificacaoTomador.CpfCnpj.Item;
                        else
                            dest.tomador.cpfcnpj = tomador.IdentificacaoTomador.CpfCnpj.Item;

                        dest.tomador.inscricao = "";
                        // The tomador's municipal registration is only sent when its municipality
                        // code equals the provider's; otherwise it stays empty.
                        if (tomador.Endereco != null && orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio ==
                            envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio)
                        {
                            dest.tomador.inscricao = tomador.IdentificacaoTomador.InscricaoMunicipal;
                        }
                    }

                    // The state registration always comes from the first RPS complement, so
                    // ComplementoRps needs at least one entry here.
                    dest.tomador.rgie = envio.ComplementoRps[0].InscricaoEstadualTomador;

                    if (tomador.Contato != null)
                    {
                        dest.tomador.fone = tomador.Contato.Telefone;
                        dest.tomador.email = tomador.Contato.Email;
                    }
                }

                // The CEP follows the place of service: the tomador's CEP when the service
                // municipality matches the tomador's, otherwise the provider's when it matches the
                // provider's. When neither matches, dest.cep is left as the object created it.
                if (codigoMunicipioServico == codigoMunicipioTomador)
                {
                    dest.cep = cepTomador;
                }
                else if (codigoMunicipioServico == codigoMunicipioPrestador)
                {
                    dest.cep = cepPrestador;
                }
            }
            return dest;
        }

        /// <summary>
        /// Same mapping as ConverteEnviarLoteRpsEnvio, with these differences: taxes always go as
        /// percentages of the net value, the CEP is always the provider's, vencimento isn't set,
        /// and the phone is split into DDD and number. Tomador is read without a null check, so
        /// every RPS must carry one.
        /// </summary>
        private nfse_rlz.paramsGravaNota ConverteEnviarLoteRpsEnvioPro(nfsetipos.EnviarLoteRpsEnvio orig, nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            nfse_rlz.paramsGravaNota dest = new nfse_rlz.paramsGravaNota();

            for (int i = 0; i < orig.LoteRps.QuantidadeRps; i++)
            {
                nfsetipos.tcInfRps rps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;

                dest.cpfcnpj = envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item;
                dest.inscricao = envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.InscricaoMunicipal;
                dest.chave = buscaChaveConfigurador(envio);
                dest.cep = envio.ComplementoLote.DadosPrestador.Endereco.Cep;
                dest.data = rps.DataEmissao;
                dest.modelo = "Eletrônica";
                dest.situacao = "Emitida";
                dest.serie = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                dest.fatura = "";
                dest.orcamento = dest.fatura;

                nfsetipos.tcValoresDeclaracaoServico valores = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores;

                // Here the percentage conversion applies to every positive tax. For example, a
                // COFINS of 3.00 on a net value of 100.00 becomes 3.00 percent.
                Decimal valorLiquido = valores.ValorServicos - valores.DescontoIncondicionado - valores.DescontoCondicionado;

                Decimal valorPis = Convert.ToDecimal(valores.ValorPis.ToString("N2"));
                if (valorPis > 0)
                {
                    dest.pis = Convert.ToDouble(((valorPis * 100) / valorLiquido).ToString("N2"));
                }
                else
                {
                    dest.pis = Convert.ToDouble(valorPis.ToString("N2"));
                }
                Decimal valorCofins = Convert.ToDecimal(valores.ValorCofins.ToString("N2"));
                if (valorCofins > 0)
                {
                    dest.cofins = Convert.ToDouble(((valorCofins * 100) / valorLiquido).ToString("N2"));
                }
                else
                {
                    dest.cofins = Convert.ToDouble(valorCofins.ToString("N2"));
                }
                Decimal valorCsll = Convert.ToDecimal(valores.ValorCsll.ToString("N2"));
                if (valorCsll > 0)
                {
                    dest.csll = Convert.ToDouble(((valorCsll * 100) / valorLiquido).ToString("N2"));
                }
                else
                {
                    dest.csll = Convert.ToDouble(valorCsll.ToString("N2"));
                }
                Decimal valorIrff = Convert.ToDecimal(valores.ValorIr.ToString("N2"));
                if (valorIrff > 0)
                {
                    dest.irff = Convert.ToDouble(((valorIrff * 100) / valorLiquido).ToString("N2"));
                }
                else
                {
                    dest.irff = Convert.ToDouble(valorIrff.ToString("N2"));
                }

                if (orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.OptanteSimplesNacional == 1)
                {
                    dest.optante = "Sim";
                }
                else
                    dest.optante = "Não";

                dest.texto = envio.ComplementoRps[0].Observacao;

                nfsetipos.tcInfDeclaracaoPrestacaoServico infDeclaracaoPrestacaoServico =
                   orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;

                nfsetipos.tcDadosTomador tomador = infDeclaracaoPrestacaoServico.Tomador;

                // Same two-pass count and fill of the services matching the first RPS as in the
                // other converter, but no service municipality is collected, because the CEP
                // doesn't depend on it here.
                int qtdServicos = 0;
                if (envio.ComplementoRps != null)
                {
                    for (int j = 0; j < envio.ComplementoServicos.Length; j++)
                    {
                        // Garantir que o complemento de serviço pertence ao rps atual
                        if (envio.ComplementoServicos[j].IdentificacaoRps.Numero.Equals(infDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero)
                            && envio.ComplementoServicos[j].IdentificacaoRps.Serie.Equals(infDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie)
                            && envio.ComplementoServicos[j].IdentificacaoRps.Tipo.Equals(infDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo))
                            qtdServicos = qtdServicos + 1;
                    }
                }
                dest.servicos = new nfse_rlz.Servico[qtdServicos];
                qtdServicos = 0;

                if (envio.ComplementoRps != null)
                {
                    for (int j = 0; j < envio.ComplementoServicos.Length; j++)
                    {
                        // Garantir que o complemento de serviço pertence ao rps atual
                        if (envio.ComplementoServicos[j].IdentificacaoRps.Numero.Equals(infDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero)
                            && envio.ComplementoServicos[j].IdentificacaoRps.Serie.Equals(infDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie)
                            && envio.ComplementoServicos[j].IdentificacaoRps.Tipo.Equals(infDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo))
                        {
                            dest.servicos[qtdServicos] = new nfse_rlz.Servico();

                            Double aliquota = Convert.ToDouble(envio.ComplementoServicos[j].Servico.Valores.Aliquota.ToString("N2"));
                            dest.servicos[qtdServicos].aliquota = aliquota;
                            dest.aliquota = aliquota;

                            Decimal valorInss = Convert.ToDecimal(envio.ComplementoServicos[j].Servico.Valores.ValorInss.ToString("N2"));
                            if (valorInss > 0)
                            {
                                dest.servicos[qtdServicos].inss = Convert.ToDouble(((valorInss * 100) / envio.ComplementoServicos[j].Servico.Valores.ValorServicos).ToString("N2"));
                            }
                            else
                            {
                                dest.servicos[qtdServicos].inss = Convert.ToDouble(valorInss.ToString("N2"));
                            }

                            Double valorDeducoes = Convert.ToDouble(envio.ComplementoServicos[j].Servico.Valores.ValorDeducoes.ToString("N2"));
                            dest.servicos[qtdServicos].deducao = valorDeducoes;
                            dest.servicos[qtdServicos].atividade = envio.ComplementoServicos[j].Servico.Discriminacao;
                            dest.servicos[qtdServicos].codigoservico = envio.ComplementoServicos[j].Servico.ItemListaServico;
                            dest.servicos[qtdServicos].quantidade = Convert.ToDouble(envio.ComplementoServicos[j].Quantidade.ToString("N2"));
                            Double valorServicos = Convert.ToDouble(envio.ComplementoServicos[j].Servico.Valores.ValorServicos.ToString("N2"));
                            dest.servicos[qtdServicos].valor = valorServicos;
                            dest.servicos[qtdServicos].total = valorServicos - valorDeducoes;

                            if (envio.ComplementoServicos[j].Servico.Valores.DescontoIncondicionadoSpecified &&
                                envio.ComplementoServicos[j].Servico.Valores.DescontoIncondicionado > 0)
                            {
                                dest.servicos[qtdServicos].quantidade = 1;
                                dest.servicos[qtdServicos].total = valorServicos;
                                dest.servicos[qtdServicos].valor = dest.servicos[qtdServicos].total;
                            }

                            if (dest.servicos[qtdServicos].quantidade != 1)
                            {
                                Double unitNf = Convert.ToDouble(envio.ComplementoServicos[j].ValorUnitario.ToString("N2"));
                                dest.servicos[qtdServicos].valor = unitNf;
                            }

                            qtdServicos = qtdServicos + 1;
                        }
                    }
                }

                // The address is copied only when present. Name and identification are read
                // directly from tomador, which must not be null.
                dest.tomador = new nfse_rlz.Contribuinte();

                if (tomador.Endereco != null)
                {
                    dest.tomador.endereco = tomador.Endereco.Endereco;
                    dest.tomador.numero = tomador.Endereco.Numero;
                    dest.tomador.complemento = tomador.Endereco.Complemento;
                    dest.tomador.bairro = tomador.Endereco.Bairro;
                    dest.tomador.cep = tomador.Endereco.Cep;

                    if ((envio.ComplementoRps != null) && (envio.ComplementoRps.Length > i))
                    {
                        dest.tomador.cidade = envio.ComplementoRps[i].NomeMunicipioTomador;
                    }
                    dest.tomador.uf = tomador.Endereco.Uf;
                }

                dest.tomador.nome = tomador.RazaoSocial;

                if (tomador.IdentificacaoTomador != null && tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj)
                {
                    dest.tomador.nomefantasia = tomador.RazaoSocial;
                }
                else
                    dest.tomador.nomefantasia = "";

                if (tomador.IdentificacaoTomador != null)
                {
                    if (tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj)
                        dest.tomador.cpfcnpj = tomador.IdentificacaoTomador.CpfCnpj.Item;
                    else
                        dest.tomador.cpfcnpj = tomador.IdentificacaoTomador.CpfCnpj.Item;

                    dest.tomador.inscricao = "";
                    if (tomador.Endereco != null && orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio ==
                        envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio)
                    {
                        dest.tomador.inscricao = tomador.IdentificacaoTomador.InscricaoMunicipal;
                    }
                }

                dest.tomador.rgie = envio.ComplementoRps[0].InscricaoEstadualTomador;

                if (tomador.Contato != null)
                {
                    // The phone is split into ddd and fone by EditaTelefone, which requires at
                    // least ten characters once punctuation and spaces are removed.
                    EditaTelefone(tomador.Contato.Telefone.Trim(), ref dest.tomador.ddd, ref dest.tomador.fone);
                    dest.tomador.email = tomador.Contato.Email;
                }
            }
            return dest;
        }

        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_rlz.paramsGravaNota orig)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();

            return dest;
        }

        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta()
        {
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();
            return dest;
        }

    }
}
