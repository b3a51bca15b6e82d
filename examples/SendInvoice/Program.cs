// The start: does what the COM client (Tally) does and no more. It creates the COM class, calls
// InitProcess with its four arguments (contact, PDF path, message, Chrome path; a missing one is
// passed as null) and prints the text returned.
using System;
using TallyWhatsappsender;

namespace SendInvoice
{
    class Program
    {
        static void Main(string[] args)
        {
            Func<int, string> arg = i => i < args.Length ? args[i] : null;
            var sender = new InvoiceWhatsappSender();
            Console.WriteLine(sender.InitProcess(arg(0), arg(1), arg(2), arg(3)));
        }
    }
}
