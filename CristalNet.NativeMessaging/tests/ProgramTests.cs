/*
 * Tests the built host as a separate process using native messaging framing: each message is a
 * 4-byte length followed by that many UTF-8 bytes, on stdin and stdout alike. Lancer writes all
 * the requests, closes stdin, then gathers stdout and stderr, and Trames cuts the output back into
 * frames. The tests check that responses come in order, that an exit action or a zero length stops
 * the host with no further answers, and that invalid JSON is reported on standard error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace CristalNet.NativeMessaging.Tests
{
    public class ProgramTests
    {
        // Starts the built host under mono as the extension starts it and feeds it stdin.
        private static (int CodeSortie, string[] Reponses, string Erreur) Lancer(params string[] messages)
        {
            var demarrage = new ProcessStartInfo("mono", "CristalNet.NativeMessaging.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using (var processus = Process.Start(demarrage))
            {
                var entree = processus.StandardInput.BaseStream;
                foreach (var message in messages)
                {
                    var octets = Encoding.UTF8.GetBytes(message);
                    // BitConverter writes the length in the machine's byte order, which matches
                    // the native byte order the framing uses.
                    entree.Write(BitConverter.GetBytes(octets.Length), 0, 4);
                    entree.Write(octets, 0, octets.Length);
                }
                // Closing stdin gives the host end of input, which is how the first test expects
                // it to stop with exit code 0.
                entree.Close();

                // Standard error is read asynchronously while stdout is copied, so neither pipe
                // can fill up and block the host.
                var erreur = processus.StandardError.ReadToEndAsync();
                var sortie = new MemoryStream();
                processus.StandardOutput.BaseStream.CopyTo(sortie);
                // A 60-second limit turns a hung host into a failed test instead of a stuck run.
                Assert.True(processus.WaitForExit(60000));

                return (processus.ExitCode, Trames(sortie.ToArray()), erreur.Result);
            }
        }

        private static string[] Trames(byte[] octets)
        {
            var trames = new System.Collections.Generic.List<string>();
            for (int position = 0; position < octets.Length;)
            {
                // For example, a length of 10 at position 0 means text in bytes 4 to 13, and the
                // next frame starts at position 14.
                int longueur = BitConverter.ToInt32(octets, position);
                trames.Add(Encoding.UTF8.GetString(octets, position + 4, longueur));
                position += 4 + longueur;
            }
            return trames.ToArray();
        }

        [Fact]
        public void PlusieursRequetes_ReponduesDansLOrdre_JusquALaFinDeLEntree()
        {
            var (codeSortie, reponses, erreur) = Lancer(
                "{\"action\":\"Version\",\"identifiantAppelant\":\"p1\"}",
                "{\"action\":\"Inconnue\",\"identifiantAppelant\":\"p2\"}");

            Assert.Equal(0, codeSortie);
            Assert.Equal(2, reponses.Length);
            Assert.Contains("\"IdentifiantAppelant\":\"p1\"", reponses[0]);
            Assert.Contains("\"IdentifiantAppelant\":\"p2\"", reponses[1]);
            Assert.Equal(string.Empty, erreur);
        }

        // The exit action and a zero length both stop the host before the next request.
        [Theory]
        [InlineData("{\"action\":\"exit\",\"identifiantAppelant\":\"p4\"}")]
        [InlineData("")]
        public void ExitOuLongueurNulle_ArreteLHoteSansReponse(string arret)
        {
            // The empty string is sent as a zero length with no bytes. Only p3 gets an answer, and
            // p5, sent after the stop, is never read.
            var (codeSortie, reponses, _) = Lancer("{\"action\":\"Inconnue\",\"identifiantAppelant\":\"p3\"}", arret, "{\"action\":\"Inconnue\",\"identifiantAppelant\":\"p5\"}");

            Assert.Equal(0, codeSortie);
            Assert.Single(reponses);
            Assert.Contains("\"IdentifiantAppelant\":\"p3\"", reponses[0]);
        }

        [Fact]
        public void JsonInvalide_RapporteSurLErreurStandardEtArrete()
        {
            // The malformed message comes first, so p8 is never answered; the exit code is not
            // checked.
            var (_, reponses, erreur) = Lancer("{pas du json", "{\"action\":\"Inconnue\",\"identifiantAppelant\":\"p8\"}");

            Assert.Empty(reponses);
            Assert.Contains("JsonReaderException", erreur);
        }
    }
}
