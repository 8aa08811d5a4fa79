/*
 * A console client that connects over TCP to a server on the local machine, prints its greeting,
 * then sends each console line and prints the reply. Every message in both directions is framed as
 * a 4-byte length in machine byte order followed by that many UTF-8 bytes, capped at 1 MiB.
 * sendMsg builds a frame, recieveMsg reads one, and leggiByteDaStream fills a buffer. Read
 * failures, the receive timeout included, reach Main as IOException.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Client
{
    class Program
    {
        const int Porta = 1322;
        /// <summary>
        /// 300000 ms is five minutes; as ReceiveTimeout it makes a blocked Read throw instead of
        /// waiting forever.
        /// </summary>
        private const int TimeoutLetturaMs = 300000;
        static void Main(string[] args)
        {
            Console.WriteLine("Hello, Server!");
            try
            {
                using (var client = new TcpClient("127.0.0.1", Porta))
                {
                    var encoding = new UTF8Encoding(false);
                    client.ReceiveTimeout = TimeoutLetturaMs;
                    Console.WriteLine("Client connesso alla porta " + Porta);

                    using (var stream = client.GetStream())
                    using (var reader = new StreamReader(stream, encoding))
                    using (var writer = new StreamWriter(stream, encoding))
                    {
                        writer.AutoFlush = true;

                        // The server speaks first, so its greeting is read before any input is
                        // sent.
                        string startResponse = recieveMsg(stream);
                        if (startResponse == null)
                        {
                            Console.WriteLine("Server morto");
                            return;
                        }
                        Console.WriteLine("Server: " + startResponse);

                        while (true)
                        {
                            Console.Write("$: ");
                            // ReadLine gives null when standard input ends, which closes the
                            // session without sending anything.
                            string? input = Console.ReadLine();
                            if (input == null)
                            {
                                break;
                            }
                            sendMsg(input, stream);

                            // "exit" is sent before the check so the server sees it; the loop then
                            // stops without waiting for a reply.
                            if (input == "exit")
                            {
                                break;
                            }

                            // On a closed connection or a bad length, recieveMsg returns a status
                            // text instead of a payload, and it is printed like a reply.
                            string response = recieveMsg(stream);
                            Console.WriteLine(response);
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                // A timeout shows up as an IOException whose inner SocketException has the
                // TimedOut code.
                if (ex.InnerException is SocketException socketEx && socketEx.SocketErrorCode == SocketError.TimedOut)
                    Console.WriteLine("Time out");
                else
                    Console.WriteLine("Connessione terminata dal server: " + ex.Message);
                Console.WriteLine(ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Errore: " + ex.Message);
            }
            finally
            {
                // finally also runs after the early return for a dead server, so the window always
                // waits for a key.
                Console.WriteLine("Premi un tasto per chiudere");
                Console.ReadKey();
            }
        }



        public static string recieveMsg(NetworkStream stream)
        {
            const int MessaggioMaxLength = 1024 * 1024;
            const int PrefissoLengthLength = 4;

            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            try
            {
                // 1) Leggo i primi 4 byte: lunghezza del messaggio
                byte[] lengthBuffer = new byte[PrefissoLengthLength];
                if (!leggiByteDaStream(stream, lengthBuffer, lengthBuffer.Length))
                    return "connessione chiusa prima di poter leggere";

                // For example, bytes 05 00 00 00 on a little-endian machine give 5; both sides
                // must share the byte order.
                int messaggioLength = BitConverter.ToInt32(lengthBuffer, 0);

                // controllo di sicurezza di base
                if (messaggioLength < 0 || messaggioLength > MessaggioMaxLength)
                    return "Lunghezza non valida";

                // 2) Leggo esattamente il numero di byte previsti dal messaggio
                byte[] messageBuffer = new byte[messaggioLength];
                if (!leggiByteDaStream(stream, messageBuffer, messageBuffer.Length))
                    return "connessione chiusa prima di poter leggere";

                // 3) Converto il contenuto in stringa UTF-8
                return Encoding.UTF8.GetString(messageBuffer);
            }
            // Un errore di lettura, come il time out, arriva a Main che lo stampa.
            catch (Exception ex) when (ex is not IOException)
            {
                return "errore";
            }
        }

        private static bool leggiByteDaStream(NetworkStream stream, byte[] buffer, int length)
        {
            int totalRead = 0; // byte letti
            while (totalRead < length)
            {
                // Read may return fewer bytes than asked, so the offset resumes where the last
                // chunk ended; a prefix arriving as 3 then 1 bytes takes two passes, and a zero
                // length skips the loop.
                int read = stream.Read(buffer, totalRead, length - totalRead);
                if (read == 0)
                    return false; // connessione chiusa
                totalRead += read;
            }
            return true;
        }


        public static string sendMsg(string messaggio, NetworkStream stream)
        {
            const int MessaggioMaxLength = 1024 * 1024;
            const int PrefissoLengthLength = 4;

            if (messaggio == null)
                throw new ArgumentNullException(nameof(messaggio));

            try
            {
                byte[] payload = Encoding.UTF8.GetBytes(messaggio);
                // The cap counts encoded bytes, so characters that need several UTF-8 bytes use up
                // more of it.
                if (payload.Length > MessaggioMaxLength)
                    return "Messaggio troppo lungo";

                // For "hi" the payload is 2 bytes and the packet 6: 02 00 00 00 68 69 on a
                // little-endian machine.
                byte[] prefix = BitConverter.GetBytes(payload.Length);
                byte[] packet = new byte[PrefissoLengthLength + payload.Length];
                Buffer.BlockCopy(prefix, 0, packet, 0, PrefissoLengthLength);
                Buffer.BlockCopy(payload, 0, packet, PrefissoLengthLength, payload.Length);

                stream.Write(packet, 0, packet.Length);
                return "Messaggio inviato";
            }
            catch (Exception)
            {
                // Write failures are caught here, so a send error becomes this text rather than
                // reaching Main's catch.
                return "Errore nell'invio del messaggio";
            }
        }
    }
     
}
