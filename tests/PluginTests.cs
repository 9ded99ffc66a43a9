/*
 * Checks, with no server, the not-implemented cancel reply and how the plug-in normalizes CNPJ,
 * CPF and phone strings.
 */
using Xunit;

namespace tests
{
    public class PluginTests
    {
        [Fact]
        public void CancelarRespondeOperacaoNaoImplementada()
        {
            nfsecomum.IPluginSolucao plugin = new plugins.plugin_rlz();
            string resposta = "";
            plugin.BeltaroCancelarNfse(new nfsetipos.BeltaroCancelarNfseEnvio(), "", null, ref resposta);
            Assert.Equal(nfsecomum.Rotinas.OperacaoNaoImplementada("CancelarNfse"), resposta);
            Assert.Contains("CancelarNfse", resposta);
        }

        [Fact]
        public void EditaCnpjCpfTelefone()
        {
            // Only the digits are kept, then left-padded to 14: "12.345/0001.99" has 11 digits,
            // giving "00012345000199".
            Assert.Equal("00012345000199", plugins.plugin_rlz.EditaCnpj("12.345/0001.99"));
            Assert.Equal("12345678000195", plugins.plugin_rlz.EditaCnpj("12.345.678/0001-95"));
            // A CPF is padded to 11 digits and then punctuated.
            Assert.Equal("001.234.567-89", plugins.plugin_rlz.EditaCpf("123456789"));
            string ddd = "", fone = "";
            // Spaces, parentheses and the hyphen are dropped, and the first two digits become the
            // DDD.
            new plugins.plugin_rlz().EditaTelefone(" (17) 3632-1234 ", ref ddd, ref fone);
            Assert.Equal("17", ddd);
            Assert.Equal("36321234", fone);
        }
    }
}
