// Stand-in for the device's launcher (the host's part): starts the app's MainLauncher activity on the
// Android stand-in, then reads one command a line from standard input and prints the screen after each:
// click ID [n], longclick ID [n], type ID TEXT, select ID POS, press BUTTON, back, screen.
using System;
using Android;

var dispositivo = new Dispositivo(typeof(SyraDor.Apresentacao).Assembly);
Console.Write(dispositivo.Iniciar());
string linha;
while (!dispositivo.Encerrado && (linha = Console.ReadLine()) != null)
{
    Console.WriteLine("> " + linha);
    try
    {
        Console.Write(dispositivo.Comando(linha));
    }
    catch (Exception e)
    {
        Console.WriteLine("erro: " + e.Message);
    }
}
