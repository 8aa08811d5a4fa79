/*
 * Tests for the console client. SessioneTests runs the built Client.dll as a child process, feeds
 * it stdin lines and plays the server on loopback port 1322 with hand-written framing, then checks
 * what the client printed. MessaggiTests calls Program.sendMsg and Program.recieveMsg directly
 * over two connected loopback sockets and checks several cases: the 4-byte length prefix with
 * UTF-8 payload, reassembly from pieces, the one-megabyte byte limit, rejected lengths, early
 * close and null arguments. xUnit builds a new MessaggiTests instance per test, so each test gets
 * fresh sockets and Dispose releases them.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Client.Tests
{
    // I test che usano la porta 1322 stanno in questa classe, così non girano mai insieme.
    public class SessioneTests
    {
        // Avvia il client compilato come un utente, con le righe date sullo standard input; con un
        // server, ascolta sulla porta 1322 e gli passa la connessione, tenuta aperta fino alla fine
        // del client. Restituisce ciò che il client ha stampato.
        private static string sessione(string righe, Action<NetworkStream>? server)
        {
            // The listener starts before the process, so the client's connect finds port 1322
            // listening; with a null server nothing listens, which SenzaServerStampaErrore relies
            // on.
            TcpListener? listener = null;
            if (server != null)
            {
                listener = new TcpListener(IPAddress.Loopback, 1322);
                listener.Start();
            }
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Client.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var client = Process.Start(info)!;
            TcpClient? connessione = null;
            try
            {
                // Both output pipes are drained asynchronously before stdin is written, so the
                // child never blocks on a full pipe; stderr is read only to keep it flowing.
                var output = client.StandardOutput.ReadToEndAsync();
                _ = client.StandardError.ReadToEndAsync();
                client.StandardInput.Write(righe);
                // Closing stdin gives the client end of input after the last line, which is how a
                // session can end without "exit".
                client.StandardInput.Close();
                if (listener != null && server != null)
                {
                    // If no connection comes within 30 s, .Result throws and the finally block
                    // kills the client; ReceiveTimeout likewise turns a stuck ricevi into an
                    // exception instead of a hang.
                    connessione = listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(30)).Result;
                    connessione.ReceiveTimeout = 30000;
                    server(connessione.GetStream());
                }
                // output completes only when the client closes stdout, so exit is awaited with a
                // bound before reading it.
                Assert.True(client.WaitForExit(30000), "il client non è finito da solo");
                return output.Result;
            }
            finally
            {
                // Kill(true) also ends the client's child processes; closing the connection and
                // stopping the listener frees port 1322 for the next test.
                if (!client.HasExited)
                    client.Kill(true);
                connessione?.Dispose();
                listener?.Stop();
            }
        }

        // Incornicia a mano: 4 byte di lunghezza (little-endian su queste macchine), poi i byte UTF-8.
        private static void invia(NetworkStream stream, string testo)
        {
            byte[] payload = Encoding.UTF8.GetBytes(testo);
            stream.Write(BitConverter.GetBytes(payload.Length));
            stream.Write(payload);
        }

        /// <summary>
        /// Returns null only when the peer closes before a full prefix; a payload cut short makes
        /// ReadExactly throw instead.
        /// </summary>
        private static string? ricevi(NetworkStream stream)
        {
            byte[] prefisso = new byte[4];
            if (stream.ReadAtLeast(prefisso, 4, false) < 4)
                return null;
            byte[] payload = new byte[BitConverter.ToInt32(prefisso)];
            stream.ReadExactly(payload);
            return Encoding.UTF8.GetString(payload);
        }

        [Fact]
        public void SessioneStampaSalutoERisposteEFinisceConExitSenzaAttendere()
        {
            // Each reply is sent only after the expected command arrives, keeping stdin lines and
            // network exchanges in lockstep.
            string output = sessione("ls\nstato\nexit\n", stream =>
            {
                invia(stream, "benvenuto");
                Assert.Equal("ls", ricevi(stream));
                invia(stream, "risposta a ls");
                Assert.Equal("stato", ricevi(stream));
                invia(stream, "risposta a stato");
                Assert.Equal("exit", ricevi(stream));
            });
            Assert.Contains("Server: benvenuto", output);
            Assert.Contains("risposta a ls", output);
            Assert.Contains("risposta a stato", output);
        }

        [Fact]
        public void FineDellInputChiudeLaSessioneSenzaExit()
        {
            string output = sessione("ls\n", stream =>
            {
                invia(stream, "benvenuto");
                Assert.Equal("ls", ricevi(stream));
                invia(stream, "risposta a ls");
                // Null here means the client closed the socket after stdin ended, having sent
                // nothing more.
                Assert.Null(ricevi(stream));
            });
            Assert.DoesNotContain("Errore", output);
        }

        [Fact]
        public void SenzaServerStampaErrore()
        {
            string output = sessione("", null);
            // Only a line beginning with "Errore:" passes; the word elsewhere in the output is not
            // enough.
            Assert.Contains(output.Split('\n'), riga => riga.StartsWith("Errore:"));
        }
    }

    // sendMsg e recieveMsg su una coppia di socket collegati in loopback.
    public class MessaggiTests : IDisposable
    {
        /// <summary>
        /// NoDelay turns off Nagle's algorithm so small writes are not held back to be merged.
        /// </summary>
        private readonly TcpClient mittente = new TcpClient { NoDelay = true };
        private readonly TcpClient destinatario;

        public MessaggiTests()
        {
            // Port 0 lets the system choose a free port, so these tests never contend for 1322;
            // the listener stops after its single accept.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            mittente.Connect((IPEndPoint)listener.LocalEndpoint);
            destinatario = listener.AcceptTcpClient();
            destinatario.ReceiveTimeout = 30000;
            listener.Stop();
        }

        public void Dispose()
        {
            mittente.Dispose();
            destinatario.Dispose();
        }

        [Fact]
        public async Task IncorniciaLunghezzaEByteUtf8AncheArrivatiAPezzi()
        {
            var uscita = mittente.GetStream();
            var entrata = destinatario.GetStream();
            // "città" è di 5 caratteri ma di 6 byte in UTF-8.
            byte[] atteso = [6, 0, 0, 0, .. "città"u8.ToArray()];
            // The bytes read back show the prefix counts bytes: 6 for "città", not 5 characters.
            Assert.Equal("Messaggio inviato", Program.sendMsg("città", uscita));
            byte[] letto = new byte[atteso.Length];
            entrata.ReadExactly(letto);
            Assert.Equal(atteso, letto);

            // The 10 bytes arrive as pieces of 3, 3, 3 and 1 with 50 ms gaps, so recieveMsg must
            // keep reading until prefix and payload are complete.
            var ricevuto = Task.Run(() => Program.recieveMsg(entrata));
            foreach (byte[] pezzo in atteso.Chunk(3))
            {
                uscita.Write(pezzo);
                await Task.Delay(50);
            }
            Assert.Equal("città", await ricevuto);
        }

        [Theory]
        [InlineData(-1)]
        [InlineData(1024 * 1024 + 1)]
        public void RifiutaLunghezzaNonValida(int lunghezza)
        {
            // Only a prefix is written, so -1 and 1,048,577 must be rejected from it alone.
            mittente.GetStream().Write(BitConverter.GetBytes(lunghezza));
            Assert.Equal("Lunghezza non valida", Program.recieveMsg(destinatario.GetStream()));
        }

        [Fact]
        public void ConnessioneChiusaAMetaMessaggio()
        {
            // The prefix announces 10 bytes but only 2 arrive before the close.
            mittente.GetStream().Write([10, 0, 0, 0, .. "ci"u8]);
            mittente.Close();
            Assert.Equal("connessione chiusa prima di poter leggere", Program.recieveMsg(destinatario.GetStream()));
        }

        [Fact]
        public async Task LimiteDiUnMegabyteSuiByteNonSuiCaratteri()
        {
            var uscita = mittente.GetStream();
            // The reader starts first so the 1,048,576-byte write has someone draining the socket.
            var ricevuto = Task.Run(() => Program.recieveMsg(destinatario.GetStream()));
            // 'è' vale 2 byte: il primo testo supera 1.048.576 byte con metà dei caratteri e non
            // scrive nulla, il secondo ne ha esattamente 1.048.576 e passa.
            Assert.Equal("Messaggio troppo lungo", Program.sendMsg(new string('è', 512 * 1024 + 1), uscita));
            string massimo = new string('è', 512 * 1024);
            Assert.Equal("Messaggio inviato", Program.sendMsg(massimo, uscita));
            Assert.Equal(massimo, await ricevuto);
        }

        [Fact]
        public void NullLanciaArgumentNullException()
        {
            Assert.Throws<ArgumentNullException>(() => Program.sendMsg(null!, mittente.GetStream()));
            Assert.Throws<ArgumentNullException>(() => Program.recieveMsg(null!));
        }
    }
}
