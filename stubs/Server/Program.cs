// Stand-in per il server reale, che non fa parte di questo codice: ascolta su 127.0.0.1 porta 1322,
// manda un saluto a ogni client e risponde a ogni messaggio rimandandone il testo. Si ferma con Ctrl+C.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Server
{
    class Program
    {
        const int Porta = 1322;

        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, Porta);
            listener.Start();
            Console.WriteLine("Server in ascolto sulla porta " + Porta);

            // Un client dopo l'altro: "exit" o la chiusura del client finiscono la connessione.
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    Console.WriteLine("Client connesso");
                    try
                    {
                        inviaMsg("Benvenuto nel server di prova", stream);
                        string? messaggio;
                        while ((messaggio = riceviMsg(stream)) != null && messaggio != "exit")
                        {
                            inviaMsg("Eco: " + messaggio, stream);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Errore: " + ex.Message);
                    }
                    Console.WriteLine("Client disconnesso");
                }
            }
        }

        // Ogni messaggio: 4 byte di lunghezza nell'ordine di questa macchina, poi i byte UTF-8.
        static void inviaMsg(string messaggio, NetworkStream stream)
        {
            byte[] payload = Encoding.UTF8.GetBytes(messaggio);
            stream.Write(BitConverter.GetBytes(payload.Length));
            stream.Write(payload);
        }

        // Restituisce null quando il client chiude la connessione.
        static string? riceviMsg(NetworkStream stream)
        {
            byte[] prefisso = new byte[4];
            if (stream.ReadAtLeast(prefisso, prefisso.Length, false) < prefisso.Length)
                return null;
            byte[] payload = new byte[BitConverter.ToInt32(prefisso, 0)];
            if (stream.ReadAtLeast(payload, payload.Length, false) < payload.Length)
                return null;
            return Encoding.UTF8.GetString(payload);
        }
    }
}
