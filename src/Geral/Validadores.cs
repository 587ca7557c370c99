namespace SyraDor.Geral
{
    class Validadores
    {
        //
        //Embaralha o texto (data) deslocando cada caractere conforme o dia, a posição e o passo
        //O resultado fica sempre entre os caracteres imprimíveis ('!' a '~')
        //
        public static string ME(string texto, int dia, int passo)
        {
            if (texto == null)
                return "";

            char[] resultado = texto.ToCharArray();

            for (int i = 0; i < resultado.Length; i++)
            {
                int c = resultado[i];
                if (c < 33 || c > 126)
                    continue;

                int deslocamento = ((dia * (i + 1) + passo * (i + dia)) % 94 + 94) % 94;
                resultado[i] = (char)(33 + (c - 33 + deslocamento) % 94);
            }

            return new string(resultado);
        }

        //
        //Soma dos códigos dos caracteres do texto
        //
        public static int StrToSumAsc(string texto)
        {
            int soma = 0;

            if (texto == null)
                return soma;

            foreach (char c in texto)
                soma += c;

            return soma;
        }
    }
}
