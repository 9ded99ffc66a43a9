// Stand-in do web service NFS-e RLZ da prefeitura: atende a chamada SOAP gravaNota do proxy nfse_rlz.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace servidor_rlz
{
    /// <summary>
    /// Reads the first element of each SOAP Body as paramsGravaNota under its own name and
    /// namespace and replies with a Nota in that namespace. GravaNota refuses a null or empty chave
    /// or missing services; otherwise, under a lock, it appends the note to its prestador's list
    /// and numbers it by the new count.
    /// </summary>
    public class ServidorRlz
    {
        private readonly HttpListener ouvinte = new HttpListener();

        // Notas emitidas, por prestador (cpfcnpj); o número da nota é a posição + 1.
        public readonly Dictionary<string, List<nfse_rlz.paramsGravaNota>> notas = new Dictionary<string, List<nfse_rlz.paramsGravaNota>>();

        public static void Main(string[] args)
        {
            new ServidorRlz(args[0]);
            Console.WriteLine("Servidor RLZ (stand-in) em " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public ServidorRlz(string url)
        {
            ouvinte.Prefixes.Add(url);
            ouvinte.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        private void Atende()
        {
            while (true)
            {
                HttpListenerContext contexto = ouvinte.GetContext();
                XmlDocument pedido = new XmlDocument();
                pedido.Load(contexto.Request.InputStream);
                XmlElement corpo = (XmlElement)pedido.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0];
                XmlElement parametro = (XmlElement)corpo.SelectSingleNode("*");
                string ns = parametro.NamespaceURI;

                XmlSerializer leitor = new XmlSerializer(typeof(nfse_rlz.paramsGravaNota), null, new Type[0], new XmlRootAttribute(parametro.LocalName) { Namespace = ns }, ns);
                nfse_rlz.Nota nota = GravaNota((nfse_rlz.paramsGravaNota)leitor.Deserialize(new XmlNodeReader(parametro)));

                StringWriter texto = new StringWriter();
                XmlWriter escritor = XmlWriter.Create(texto, new XmlWriterSettings { OmitXmlDeclaration = true });
                escritor.WriteStartElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
                escritor.WriteStartElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
                new XmlSerializer(typeof(nfse_rlz.Nota), null, new Type[0], new XmlRootAttribute("Nota") { Namespace = ns }, ns).Serialize(escritor, nota);
                escritor.WriteEndElement();
                escritor.WriteEndElement();
                escritor.Close();

                byte[] resposta = Encoding.UTF8.GetBytes(texto.ToString());
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(resposta, 0, resposta.Length);
                contexto.Response.Close();
            }
        }

        private nfse_rlz.Nota GravaNota(nfse_rlz.paramsGravaNota p)
        {
            if (string.IsNullOrEmpty(p.chave))
                return new nfse_rlz.Nota { mensagem = "Chave de acesso do prestador não informada" };
            if (p.servicos == null || p.servicos.Length == 0)
                return new nfse_rlz.Nota { mensagem = "Nota sem servico" };

            lock (notas)
            {
                if (!notas.ContainsKey(p.cpfcnpj))
                    notas[p.cpfcnpj] = new List<nfse_rlz.paramsGravaNota>();
                notas[p.cpfcnpj].Add(p);
                return new nfse_rlz.Nota { numero = notas[p.cpfcnpj].Count.ToString(), mensagem = "Nota gravada" };
            }
        }
    }
}
