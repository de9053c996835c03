/*
 * Runs a native messaging host: it reads framed JSON requests from standard input until a zero
 * length arrives, and passes each to the action executor. Each JSON reply is written to standard
 * output, and exceptions go to standard error.
 */
using VALTAREX.CristalNet.NativeMessaging.Action;
using VALTAREX.CristalNet.NativeMessaging.Message;
using System;

namespace CristalNet.NativeMessaging
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            ITraitementMessage traitementMessage = new TraitementMessage();

            // Catches failures outside a single request, such as building the executor or reading
            // a malformed message; either one ends the loop and the process.
            try
            {
                IExecuteurAction executeurAction = new ExecuteurAction();

                while (traitementMessage.Lire() is var data && data != null)
                {
                    // A failure while running or replying to one request is reported, and the loop
                    // moves on to the next request.
                    try
                    {
                        var response = executeurAction.Executer(data);

                        // Ecriture message
                        traitementMessage.Ecrire(response);
                    }
                    catch (Exception ex)
                    {
                        traitementMessage.EcrireErreur(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                traitementMessage.EcrireErreur(ex);
            }
        }
    }
}
