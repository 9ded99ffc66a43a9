/*
 * Drives the plug-in end to end against one in-process RLZ server, which ServidorFixture starts on
 * a free loopback port and shares across these tests. Each send reads envio.xml and goes through
 * BeltaroEnviarLoteRps without a certificate. The number between the <Protocolo> tags of the reply
 * is the note's 1-based position in the server's list for the prestador. Tests use that number to
 * read back what the server stored and to check the lot, RPS and NFS-e queries. The server keeps
 * every note across tests, so numbers depend on test order and no test expects a fixed one.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
using Xunit;

namespace tests
{
    // Um servidor RLZ (stand-in) para todos os testes; o plug-in grava seus arquivos numa pasta temporária.
    public class ServidorFixture
    {
        /// <summary>
        /// Tests read its notas dictionary directly to see what the plug-in actually sent.
        /// </summary>
        public readonly servidor_rlz.ServidorRlz servidor;
        public readonly string url;

        public ServidorFixture()
        {
            // Binding port 0 makes the OS pick a free port, whose number goes into the prefix
            // (HttpListener prefixes must end in a slash); this listener is then stopped so
            // HttpListener can bind that port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/rlz/";
            livre.Stop();
            servidor = new servidor_rlz.ServidorRlz(url);
            string pasta = Path.Combine(Path.GetTempPath(), "plugin_rlz_testes_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            // The current directory is process-wide, so relative paths the plug-in writes to
            // during any test land in this GUID-named folder.
            Directory.SetCurrentDirectory(pasta);
        }
    }

    public class EnvioConsultaTests : IClassFixture<ServidorFixture>
    {
        private const string CNPJ = "12345678000195";
        private readonly ServidorFixture f;
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so each test gets its own
        /// plug-in while the fixture's server is shared.
        /// </summary>
        private readonly nfsecomum.IPluginSolucao plugin = new plugins.plugin_rlz();

        public EnvioConsultaTests(ServidorFixture f)
        {
            this.f = f;
        }

        private static nfsetipos.BeltaroEnviarLoteRpsEnvio LeEnvio()
        {
            // BaseDirectory is used, not the current directory, which the fixture has moved to the
            // temporary folder; each call deserializes a fresh copy, so a test may change it
            // freely.
            using (FileStream arq = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "envio.xml")))
                return (nfsetipos.BeltaroEnviarLoteRpsEnvio)new XmlSerializer(typeof(nfsetipos.BeltaroEnviarLoteRpsEnvio)).Deserialize(arq);
        }

        private string Envia(nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            string resposta = "";
            // No certificate is passed; the plug-in's XML reply comes back through the ref string.
            plugin.BeltaroEnviarLoteRps(envio, f.url, null, ref resposta);
            return resposta;
        }

        private nfse_rlz.paramsGravaNota NotaDoServidor(string numero)
        {
            // Note numbers are 1-based positions, so number "3" reads index 2 of the CNPJ's list;
            // the dictionary throws if nothing was stored for CNPJ.
            return f.servidor.notas[CNPJ][int.Parse(numero) - 1];
        }

        private static nfsetipos.tcIdentificacaoPrestador Prestador()
        {
            // ItemElementName makes the value serialize as a Cnpj element rather than Cpf.
            return new nfsetipos.tcIdentificacaoPrestador { CpfCnpj = new nfsetipos.tcCpfCnpj { Item = CNPJ, ItemElementName = nfsetipos.ItemChoiceType.Cnpj } };
        }

        private string EnviaNumero(nfsetipos.BeltaroEnviarLoteRpsEnvio envio = null)
        {
            // With no argument, the standard envio.xml is sent.
            string resposta = Envia(envio ?? LeEnvio());
            // 11 is the length of "<Protocolo>": for "<Protocolo>7</Protocolo>", inicio points at
            // "7", the length up to the closing tag is 1, and the result is "7".
            int inicio = resposta.IndexOf("<Protocolo>") + 11;
            return resposta.Substring(inicio, resposta.IndexOf("</Protocolo>") - inicio);
        }

        private static void AssertNota(string numero, string resposta)
        {
            // The NFS-e number must follow <InfNfse> directly, and the RPS must be 101, series A,
            // type 1, which is the identification ConsultaRps("101") builds.
            Assert.Contains("<InfNfse><Numero>" + numero + "</Numero>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>101</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>", resposta);
        }

        [Fact]
        public void EnviarGravaNotaNoServidor()
        {
            string numero = EnviaNumero();

            nfse_rlz.paramsGravaNota nota = NotaDoServidor(numero);
            // The note just sent is the last one stored, so its number equals the list's count,
            // whatever other tests sent before.
            Assert.Equal(f.servidor.notas[CNPJ].Count.ToString(), numero);
            Assert.Equal(CNPJ, nota.cpfcnpj);
            Assert.Equal("12345", nota.inscricao);
            Assert.Equal("CHAVE-RLZ-12345", nota.chave);
            Assert.Equal(new[] { "Suporte técnico (horas)", "Manutenção de sistemas" }, Array.ConvertAll(nota.servicos, s => s.atividade));
            Assert.Equal("98765432000110", nota.tomador.cpfcnpj);
            Assert.Equal("Comércio Exemplo Ltda", nota.tomador.nome);
        }

        [Fact]
        public void EnviarSemChaveRespondeE98ComMensagemDoServidor()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = LeEnvio();
            // With the first Complemento renamed, the server gets an empty chave and answers its
            // missing-key message, which the reply must carry under code E98.
            envio.ComplementoLote.Complemento[0].Nome = "outro";

            string resposta = Envia(envio);

            Assert.Contains("<Codigo>E98</Codigo><Mensagem>Chave de acesso do prestador não informada</Mensagem>", resposta);
            // A consulta pelo RPS recusado responde o erro, não uma NFS-e
            plugin.BeltaroConsultarNfseRps(ConsultaRps("101"), f.url, null, ref resposta);
            Assert.Equal("<ConsultarNfseRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>Chave de acesso do prestador não informada</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>", resposta);
        }

        [Fact]
        public void EnviarSincronoRespondeConsultaDoLote()
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRpsSincrono(LeEnvio(), f.url, null, 1, 0, ref resposta);

            // The synchronous send answers with the lot query for the lot it just sent, so the
            // reply is a ConsultarLoteRpsResposta.
            Assert.StartsWith("<ConsultarLoteRpsResposta", resposta);
            AssertNota(f.servidor.notas[CNPJ].Count.ToString(), resposta);
        }

        [Fact]
        public void ConsultarLotePeloProtocolo()
        {
            string numero = EnviaNumero();
            // The protocol from the send is passed back as Protocolo, and the reply must describe
            // that same note.
            nfsetipos.BeltaroConsultarLoteRpsEnvio envio = new nfsetipos.BeltaroConsultarLoteRpsEnvio
            {
                ConsultarLoteRpsEnvio = new nfsetipos.ConsultarLoteRpsEnvio { Prestador = Prestador(), Protocolo = numero }
            };
            string resposta = "";
            plugin.BeltaroConsultarLoteRps(envio, f.url, null, ref resposta);
            AssertNota(numero, resposta);
        }

        private static nfsetipos.BeltaroConsultarNfseRpsEnvio ConsultaRps(string numeroRps)
        {
            return new nfsetipos.BeltaroConsultarNfseRpsEnvio
            {
                ConsultarNfseRpsEnvio = new nfsetipos.ConsultarNfseRpsEnvio
                {
                    Prestador = Prestador(),
                    IdentificacaoRps = new nfsetipos.tcIdentificacaoRps { Numero = numeroRps, Serie = "A", Tipo = 1 }
                }
            };
        }

        [Fact]
        public void ConsultarNfsePeloRps()
        {
            string numero = EnviaNumero();
            string resposta = "";
            // Every send of envio.xml carries RPS 101, so this query is expected to return the
            // latest send, which is this test's numero.
            plugin.BeltaroConsultarNfseRps(ConsultaRps("101"), f.url, null, ref resposta);
            AssertNota(numero, resposta);
            // Número do RPS com zeros à esquerda: o mesmo arquivo
            plugin.BeltaroConsultarNfseRps(ConsultaRps("00101"), f.url, null, ref resposta);
            AssertNota(numero, resposta);
        }

        [Fact]
        public void ConsultarNfsePeloNumeroLongo()
        {
            string numero = EnviaNumero();
            nfsetipos.BeltaroConsultarNfseEnvio envio = new nfsetipos.BeltaroConsultarNfseEnvio
            {
                ConsultarNfseFaixaEnvio = new nfsetipos.ConsultarNfseFaixaEnvio
                {
                    Prestador = Prestador(),
                    Faixa = new nfsetipos.tcFaixaNfse { NumeroNfseInicial = "2026" + numero.PadLeft(8, '0') }
                }
            };
            string resposta = "";
            plugin.BeltaroConsultarNfse(envio, f.url, null, ref resposta);
            AssertNota(numero, resposta);
        }

        [Fact]
        public void RegrasDeConversaoDosServicosEDoTomador()
        {
            // Each EnviaNumero call stores one more note on the server; NotaDoServidor reads back
            // the note just sent.
            nfse_rlz.paramsGravaNota nota = NotaDoServidor(EnviaNumero());
            // Quantidade 2: vai o ValorUnitario como valor
            Assert.Equal(2, nota.servicos[0].quantidade);
            Assert.Equal(100, nota.servicos[0].valor);
            // DescontoIncondicionado: quantidade 1 e valor = total
            Assert.Equal(1, nota.servicos[1].quantidade);
            Assert.Equal(nota.servicos[1].total, nota.servicos[1].valor);
            // Tomador do município do prestador: vai a inscrição; de outro município, não
            Assert.Equal("6789", nota.tomador.inscricao);

            // The changes below pile up on this one envio, so the last send has neither an address
            // nor a tomador identification.
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = LeEnvio();
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio = 3550308;
            Assert.Equal("", NotaDoServidor(EnviaNumero(envio)).tomador.inscricao);
            // Tomador sem endereço, ou sem identificação: a nota vai assim mesmo
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco = null;
            Assert.Equal("", NotaDoServidor(EnviaNumero(envio)).tomador.inscricao);
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = null;
            Assert.Equal("", NotaDoServidor(EnviaNumero(envio)).tomador.nomefantasia);
        }
    }
}
