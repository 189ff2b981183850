// Funções genéricas que o integrador compartilha com os seus plugins.
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Funcoes
{
    public static class FunGenericas
    {
        private const string CONFIGURADOR = "configurador.txt";

        // Valor que o configurador.txt da pasta de trabalho (linhas cnpj;chave;valor) dá à chave
        // para o CNPJ, ou "" quando não há arquivo ou linha.
        public static string BuscaComplementosConfigurador(string cnpj, string chave)
        {
            if (!File.Exists(CONFIGURADOR)) return "";
            foreach (string linha in File.ReadAllLines(CONFIGURADOR))
            {
                string[] campos = linha.Split(';');
                if (campos.Length >= 3 && campos[0].Trim() == cnpj && campos[1].Trim() == chave)
                    return campos[2].Trim();
            }
            return "";
        }

        public static string SoNumero(string s)
        {
            return Regex.Replace(s, "[^0-9]", "");
        }

        // valor como percentual de valorServicos, com 2 casas; 0 quando não há valor de serviços.
        public static decimal calculaAliquota(decimal valorServicos, decimal valor)
        {
            if (valorServicos == 0) return 0;
            return Math.Round(valor * 100 / valorServicos, 2);
        }

        // Número da NFS-e como a prefeitura o escreve (NumeroNFe): só dígitos, sem zeros à esquerda.
        public static string retornaNumeroNfse(string numero)
        {
            return SoNumero(numero).TrimStart('0');
        }
    }
}
