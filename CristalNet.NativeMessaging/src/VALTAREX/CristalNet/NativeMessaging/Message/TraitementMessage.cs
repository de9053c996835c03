/*
 * Frames messages for native messaging: each message is a 4-byte length followed by that many
 * bytes of UTF-8 JSON. Lire decodes one incoming message into a JObject, and returns null when the
 * length is zero, which ends the read loop. Ecrire sends a reply on standard output, and
 * EcrireErreur sends exception text on standard error using the same framing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;

namespace VALTAREX.CristalNet.NativeMessaging.Message
{
    internal interface ITraitementMessage
    {
        JObject Lire();

        void Ecrire(string json);

        void EcrireErreur(Exception exception);
    }

    internal class TraitementMessage : ITraitementMessage
    {
        public void Ecrire(string json)
        {
            // The prefix counts UTF-8 bytes, not characters, so a reply that contains accented
            // letters has a length larger than its character count.
            byte[] data = Encoding.UTF8.GetBytes(json);

            using (var writer = new BinaryWriter(Console.OpenStandardOutput()))
            {
                // BitConverter uses the machine's byte order, which is little-endian on x86 and
                // x64.
                var msgLength = BitConverter.GetBytes(data.Length);
                writer.Write(msgLength);
                writer.Write(data);
                writer.Flush();
            }
        }

        public void EcrireErreur(Exception exception)
        {
            // The exception's full ToString text, including the stack trace, follows a fixed
            // French prefix.
            byte[] data = Encoding.UTF8.GetBytes($"Une erreur est survenue dans l'application client du native messaging: {exception}");

            using (var writer = new BinaryWriter(Console.OpenStandardError()))
            {
                var msgLength = BitConverter.GetBytes(data.Length);
                writer.Write(msgLength);
                writer.Write(data);
                writer.Flush();
            }
        }

        public JObject Lire()
        {
            char[] buffer;
            var stdin = Console.OpenStandardInput();

            byte[] msgLength = new byte[4];
            using (var reader = new BinaryReader(stdin))
            {
                reader.Read(msgLength, 0, 4);
                // The length is read in the machine's byte order, the same as the writing side.
                int length = BitConverter.ToInt32(msgLength, 0);

                // A zero length is the end signal: the caller's loop stops when it receives null.
                if (length == 0)
                {
                    return null;
                }

                buffer = Encoding.UTF8.GetChars(reader.ReadBytes(length));
            }

            using (var stringReader = new StringReader(new string(buffer)))
            using (var jsonReader = new JsonTextReader(stringReader))
            {
                // Turning off date parsing keeps "time" as the exact string sent, so the validator
                // and the signature service see the original text.
                jsonReader.DateParseHandling = DateParseHandling.None;

                return JObject.Load(jsonReader);
            }
        }
    }
}
