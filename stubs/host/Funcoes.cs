// Stand-in da biblioteca Funcoes do host NFS-e (do fabricante do host): só o que o plug-in usa.
using System.IO;

namespace Funcoes
{
    public static class FunGenericas
    {
        // Valor da configuração "nome" do prestador, lida de configurador/<cnpj>.txt (linhas nome=valor); "" se não houver.
        public static string BuscaComplementosConfigurador(string cnpj, string nome)
        {
            string arquivo = Path.Combine("configurador", cnpj + ".txt");
            if (File.Exists(arquivo))
                foreach (string linha in File.ReadAllLines(arquivo))
                    if (linha.StartsWith(nome + "="))
                        return linha.Substring(nome.Length + 1).Trim();
            return "";
        }
    }
}
