// Calls InitProcess as the COM client (Tally) does, with nothing of the library substituted. The
// browser test runs through the stand-ins (bash stubs/run), which export WHATSAPP_OUTBOX.
using System;
using System.IO;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Support.UI;
using TallyWhatsappsender;
using Xunit;

// The calls share the log file, the duplicate guard and the browser, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TallyWhatsappsender.Tests
{
    public class InitProcessTests
    {
        const string LogFile = @"C:\Users\Public\TallyWhatsappLog.txt";
        static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData(" , ")]
        public void MissingNumberIsRefusedAndLogged(string contact)
        {
            string result = new InvoiceWhatsappSender().InitProcess(contact, "invoice.pdf", "", "");

            Assert.StartsWith("Error: Mobile Number is MISSING!", result);
            string log = File.ReadAllText(LogFile);
            Assert.Contains("Contact : " + contact + Environment.NewLine, log);
            Assert.Matches(@"\nRESULT: " + System.Text.RegularExpressions.Regex.Escape(result)
                + @"\r?\n\[\d\d:\d\d:\d\d\] ===== END =====\r?\n\r?\n$", log);
        }

        [Fact]
        public void MissingPdfIsRefused()
        {
            string path = Path.Combine(Here, "no-such-invoice.pdf");

            string result = new InvoiceWhatsappSender().InitProcess("9876543210", path, "", "");

            Assert.Equal("Error: PDF not found!\nPath: " + path, result);
        }

        [Fact]
        public void LoginThenSendToEveryNumberThenSkipRepeat()
        {
            string chrome = Path.GetFullPath(Path.Combine(Here, "../../../../../stubs/chrome"));
            string pdf = Path.Combine(Here, "invoice.pdf");
            File.WriteAllText(pdf, "%PDF-1.4 invoice");
            string message = "Invoice attached " + DateTime.Now.Ticks;
            // A new user: no Chrome running yet and a profile that was never linked.
            if (Directory.Exists(@"C:\ChromeAutomation")) Directory.Delete(@"C:\ChromeAutomation", true);

            string first = new InvoiceWhatsappSender().InitProcess("9876543210", pdf, message, chrome);
            Assert.StartsWith("Error: WhatsApp not logged in!", first);

            ScanQr();

            const string contacts = "9876543210, ,+91 98765-43211,09876543212";
            string sent = new InvoiceWhatsappSender().InitProcess(contacts, pdf, message, chrome);
            Assert.Equal("Invoice sent to WhatsApp! (3 contacts)", sent);
            // The message arrives as text or as the file's caption: either way its line holds it.
            string[] outbox = File.ReadAllLines(Environment.GetEnvironmentVariable("WHATSAPP_OUTBOX"));
            foreach (var phone in new[] { "919876543210", "919876543211", "919876543212" })
                Assert.Contains(outbox, line => line.StartsWith(phone + "\t") && line.EndsWith(message));

            string again = new InvoiceWhatsappSender().InitProcess(contacts, pdf, message, chrome);
            Assert.Equal("Skipped duplicate (already sent just now).", again);
        }

        // Clicks the QR as a person would, through the Chrome listening on port 9222.
        static void ScanQr()
        {
            var options = new ChromeOptions { DebuggerAddress = "127.0.0.1:9222" };
            var driver = new ChromeDriver(ChromeDriverService.CreateDefaultService(Here, "chromedriver.exe"), options);
            try
            {
                driver.FindElement(By.CssSelector("canvas[aria-label='Scan me!']")).Click();
                new WebDriverWait(driver, TimeSpan.FromSeconds(10)).Until(d => d.FindElements(By.CssSelector("footer")).Count > 0);
            }
            finally { driver.Quit(); }
        }
    }
}
