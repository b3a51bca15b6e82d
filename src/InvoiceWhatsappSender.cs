/*
 * Sends one saved PDF to a comma-separated list of phone numbers through WhatsApp Web in Chrome,
 * exposed as a COM class whose only public entry point is InitProcess. InitProcess checks its
 * input, skips a repeat send of the same path within 45 seconds, and puts the file on the Windows
 * clipboard. It then attaches Selenium to a Chrome listening on debug port 9222, launching one if
 * none answers. For each number it opens the chat, checks the login, waits with WaitForChat,
 * pastes with TryClipboardPaste, types the optional message and sends with TryClickSend. Every
 * exit goes through Done, which finishes and writes the log and returns the message shown to the
 * caller.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Diagnostics;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Interactions;

namespace TallyWhatsappsender
{
    /// <summary>
    /// The fixed GUID and ComVisible let COM clients create this class and call InitProcess.
    /// </summary>
    [Guid("265D24A6-8DBA-4545-9D22-4B6CAAC2B240")]
    [ComVisible(true)]
    public class InvoiceWhatsappSender
    {
        /// <summary>
        /// The Win32 calls below restore a minimized window (SW_RESTORE = 9) and raise it, because
        /// the OS-level Ctrl+V goes to whatever window has the foreground.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private const int SW_RESTORE = 9;
        private const int SW_SHOW    = 5;

        /// <summary>
        /// These fields are static, so they are shared by every instance in the process, and the
        /// 45-second duplicate guard still applies when a COM client creates a new object per call.
        /// </summary>
        private static string _lastSentFile = null;
        private static DateTime _lastSentTime = DateTime.MinValue;

        /// <summary>
        /// Restores and raises every chrome process that owns a main window; Chrome child processes
        /// with a zero handle are skipped, and any error is ignored.
        /// </summary>
        private void BringChromeToFront()
        {
            try
            {
                Process[] procs = Process.GetProcessesByName("chrome");
                foreach (var p in procs)
                {
                    if (p.MainWindowHandle != IntPtr.Zero)
                    {
                        ShowWindow(p.MainWindowHandle, SW_RESTORE);
                        SetForegroundWindow(p.MainWindowHandle);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same as BringChromeToFront, for processes named tally, so the calling program regains
        /// focus after sending.
        /// </summary>
        private void BringTallyToFront()
        {
            try
            {
                Process[] procs = Process.GetProcessesByName("tally");
                foreach (var p in procs)
                {
                    if (p.MainWindowHandle != IntPtr.Zero)
                    {
                        ShowWindow(p.MainWindowHandle, SW_RESTORE);
                        SetForegroundWindow(p.MainWindowHandle);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// This profile folder is passed as --user-data-dir when Chrome is launched here, so the
        /// WhatsApp login stays on disk between launches.
        /// </summary>
        const string CHROME_PROFILE = @"C:\ChromeAutomation";
        const string LOG_FILE       = @"C:\Users\Public\TallyWhatsappLog.txt";

        /// <summary>
        /// Returns a user-facing status string on every path, including exceptions, and each path
        /// writes the log file through Done.
        /// </summary>
        public string InitProcess(string contact, string file_route, string title, string chrome_binary)
        {
            OpenQA.Selenium.IWebDriver driver = null;
            var log = new StringBuilder();
            log.AppendLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] ===== START =====");
            log.AppendLine("Contact : " + contact);
            log.AppendLine("File    : " + file_route);
            try
            {
                // The null check must come first, because Replace would throw on null; input such
                // as " , " becomes "  " after removing commas and counts as missing.
                if (string.IsNullOrEmpty(contact) || string.IsNullOrWhiteSpace(contact.Replace(",", "")))
                {
                    log.AppendLine("Error: No mobile number provided.");
                    return Done(log, "Error: Mobile Number is MISSING!\nPlease save a valid WhatsApp number for this customer in Tally.");
                }

                // On the first call _lastSentTime is MinValue, so the elapsed time is huge and
                // nothing is skipped, even if both paths are null; the same path again after 30 s
                // is skipped, after 50 s it is not.
                if (file_route == _lastSentFile && (DateTime.Now - _lastSentTime).TotalSeconds < 45)
                {
                    log.AppendLine("Skipped duplicate send (same file within 45s).");
                    return Done(log, "Skipped duplicate (already sent just now).");
                }

                if (!File.Exists(file_route))
                    return Done(log, "Error: PDF not found!\nPath: " + file_route);
                log.AppendLine("File OK.");

                // WinForms clipboard calls need a single-threaded apartment, and a COM caller's
                // thread may not be one, so the copy runs on a dedicated STA thread.
                log.AppendLine("Copying file to clipboard...");
                bool clipOk = false; Exception clipEx = null;
                var staThread = new Thread(() => {
                    try { System.Windows.Forms.Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { file_route }); clipOk = true; }
                    catch (Exception ex) { clipEx = ex; }
                });
                staThread.SetApartmentState(ApartmentState.STA);
                staThread.Start();
                // Join blocks until the copy ends, so clipOk and clipEx are final when they are
                // read below.
                staThread.Join();
                if (!clipOk) return Done(log, "Error: Could not copy file to clipboard. " + (clipEx != null ? clipEx.Message : ""));
                log.AppendLine("File in clipboard.");

                // Returns the first folder that holds chromedriver.exe, or null, and logs each
                // folder it checks.
                string chromedriverDir = FindChromedriverDir(log);
                if (chromedriverDir == null)
                    return Done(log, "Error: chromedriver.exe not found.");

                var service     = ChromeDriverService.CreateDefaultService(chromedriverDir, "chromedriver.exe");
                service.HideCommandPromptWindow = true;

                var chromeOptions = new ChromeOptions();
                // DebuggerAddress makes ChromeDriver attach to a Chrome already started with
                // --remote-debugging-port=9222 instead of launching a new browser, so an existing
                // logged-in session is reused.
                chromeOptions.DebuggerAddress = "127.0.0.1:9222";

                try
                {
                    driver = new ChromeDriver(service, chromeOptions);
                    log.AppendLine("Attached to existing Chrome on port 9222.");
                }
                catch
                {
                    // A new launch would be handed to a running Chrome, which ignores the
                    // debugging flag, so existing chrome processes are ended before Chrome is
                    // started with the port and profile.
                    log.AppendLine("No existing Chrome on 9222. Launching independent Chrome...");
                    foreach (var p in Process.GetProcessesByName("chrome"))
                        try { p.Kill(); } catch { }
                    Thread.Sleep(500);
                    // chrome_binary is used only if that file exists; otherwise the default
                    // install path is tried.
                    string chromePath = System.IO.File.Exists(chrome_binary) ? chrome_binary :
                        @"C:\Program Files\Google\Chrome\Application\chrome.exe";
                    Process.Start(chromePath,
                        "--remote-debugging-port=9222 --user-data-dir=\"" + CHROME_PROFILE + "\" --no-first-run --no-default-browser-check");
                    // A fixed 2 s gives the new browser time to open port 9222; if it is not
                    // ready, the second attach fails and the call returns the error below.
                    Thread.Sleep(2000);
                    BringChromeToFront();

                    try
                    {
                        // A fresh driver service is created for the second attach attempt, with
                        // the same options pointing at port 9222.
                        var svc2 = ChromeDriverService.CreateDefaultService(chromedriverDir, "chromedriver.exe");
                        svc2.HideCommandPromptWindow = true;
                        driver = new ChromeDriver(svc2, chromeOptions);
                    }
                    catch (Exception ex2)
                    {
                        return Done(log, "Error connecting to Chrome: " + ex2.Message);
                    }
                }

                var js      = (OpenQA.Selenium.IJavaScriptExecutor)driver;
                var actions = new Actions(driver);
                int successCount = 0;
                // Splitting on commas can give empty entries, such as the middle one in "a, ,b";
                // those trim to empty and are skipped below.
                string[] contacts = contact.Split(',');

                foreach (var rawContact in contacts)
                {
                    // Spaces, dashes and plus signs are removed, so "+91 98765-43210" becomes
                    // "919876543210".
                    string phone = rawContact.Trim().Replace(" ", "").Replace("-", "").Replace("+", "");
                    if (string.IsNullOrEmpty(phone)) continue;

                    // Ten digits get the 91 prefix ("9876543210" becomes "919876543210"), and
                    // eleven digits with a leading 0 drop the 0 first ("09876543210" gives the
                    // same result); any other length is used as written.
                    if (phone.Length == 10)
                        phone = "91" + phone;
                    else if (phone.Length == 11 && phone.StartsWith("0"))
                        phone = "91" + phone.Substring(1);

                    log.AppendLine("\n--- Phone: " + phone + " ---");

                    // Raised before each navigation, so later keystrokes sent through the OS reach
                    // the browser.
                    BringChromeToFront();

                    // The send URL opens the chat for that number in the same tab and replaces the
                    // previous chat.
                    driver.Url = "https://web.whatsapp.com/send?phone=" + phone;

                // ===== STEP 1: DISMISS ANY JS ALERTS =====
                DismissAlerts(driver, log);

                // ===== STEP 2: CHECK LOGIN STATUS =====
                DismissAlerts(driver, log);
                // PageSource is treated as empty when null, so the Contains checks cannot throw.
                string pgSrc = driver.PageSource ?? "";

                // The landing markers and the QR canvas appear only on the login screen, so any
                // one of them means the session is not logged in.
                bool notLoggedIn =
                    pgSrc.Contains("\"landing-wrapper\"")
                    || pgSrc.Contains("landing-main")
                    || driver.FindElements(OpenQA.Selenium.By.CssSelector(
                        "canvas[aria-label='Scan me!']")).Count > 0;

                // Not being logged in ends the whole call, so the numbers after this one are not
                // tried; the window is maximized so the QR code can be scanned, and the driver
                // session ends while Chrome stays open.
                if (notLoggedIn)
                {
                    try { driver.Manage().Window.Maximize(); } catch { }
                    driver.Quit();
                    return Done(log, "Error: WhatsApp not logged in!\nChrome is open. Please go to web.whatsapp.com and scan QR once.");
                }
                log.AppendLine("Logged in OK.");

                // ===== STEP 3: WAIT FOR CHAT TO LOAD =====
                bool chatLoaded = WaitForChat(driver, log, 150);
                if (!chatLoaded)
                {
                    log.AppendLine("Chat not loaded, skip.");
                    continue;
                }

                BringChromeToFront();

                // ===== CLIPBOARD PASTE (Ctrl+V) =====
                log.AppendLine("Method: Clipboard paste (Ctrl+V)...");

                //  File already in clipboard — just click chat box and Ctrl+V
                bool clipboardOk = TryClipboardPaste(driver, js, actions, log);

                if (!clipboardOk)
                {
                    log.AppendLine("Clipboard paste failed.");
                    continue;
                }

                // Waits up to 8 s, polling every 100 ms, for a send control in the upload preview;
                // a timeout is swallowed, so typing and sending still go ahead.
                log.AppendLine("Waiting for upload preview (dynamic)...");
                try {
                    var wWait = new OpenQA.Selenium.Support.UI.WebDriverWait(driver, TimeSpan.FromSeconds(8));
                    wWait.PollingInterval = TimeSpan.FromMilliseconds(100);
                    wWait.Until(d => {
                        try {
                            // Look for a send control in the upload preview
                            return d.FindElements(OpenQA.Selenium.By.CssSelector("span[data-icon='send'], div[aria-label='Send'], button[aria-label='Send']")).Count > 0;
                        } catch { return false; }
                    });
                } catch { }

                // "Default Title", like an empty or blank title, means no message is typed.
                if (!string.IsNullOrEmpty(title) && title != "Default Title" && title.Trim() != "")
                {
                    log.AppendLine("Typing custom message...");
                    log.AppendLine("Title: " + title);
                    try
                    {
                        // The keys target no element; they go to whatever has focus in the page
                        // after the paste.
                        new Actions(driver).SendKeys(title).Perform();
                        Thread.Sleep(500);
                    }
                    catch (Exception exT) {
                        log.AppendLine("Failed to type message: " + exT.Message);
                    }
                }

                bool sendOk = TryClickSend(driver, js, log);
                if (sendOk)
                {
                    successCount++;
                    log.AppendLine("SUCCESS: Sent to " + phone);
                    Thread.Sleep(500);
                }
                else
                {
                    log.AppendLine("WARNING: Send button not found for " + phone);
                }

                } // End of foreach loop

                // Ends the WebDriver session once every number has been tried, then returns focus
                // to the caller's window.
                driver.Quit();
                BringTallyToFront();

                // The guard is updated whatever successCount is, so even a run that sent nothing
                // blocks the same path for 45 s.
                _lastSentFile = file_route;
                _lastSentTime = DateTime.Now;
                // One success gives "(1 contact)", two give "(2 contacts)"; zero points the user
                // to the log file.
                string finalMsg = successCount > 0 ? "Invoice sent to WhatsApp! (" + successCount + " contact" + (successCount>1?"s":"") + ")" : "Warning: WhatsApp send failed!\nSee log: " + LOG_FILE;
                return Done(log, finalMsg);
            }
            catch (Exception ex)
            {
                // Ends the driver session if one was opened, and ignores errors from Quit itself,
                // so the original exception message is what gets reported.
                if (driver != null) try { driver.Quit(); } catch { }
                log.AppendLine("EXCEPTION: " + ex.Message);
                return Done(log, "Error: " + ex.Message);
            }
        }

        // =====================================================
        //  METHOD 1: CLIPBOARD PASTE
        // =====================================================
        private bool TryClipboardPaste(
            OpenQA.Selenium.IWebDriver driver,
            OpenQA.Selenium.IJavaScriptExecutor js,
            OpenQA.Selenium.Interactions.Actions actions,
            StringBuilder log)
        {
            // Finds the message box, focuses and clicks it, then types Ctrl+V through the OS; it
            // returns true once the keys are sent, not when an upload appears.
            try
            {
                // Click on chat input box
                OpenQA.Selenium.By[] chatSelectors = {
                    OpenQA.Selenium.By.CssSelector("div[contenteditable='true'][data-tab='10']"),
                    OpenQA.Selenium.By.CssSelector("div[contenteditable='true'][data-tab='6']"),
                    OpenQA.Selenium.By.CssSelector("footer div[contenteditable='true']"),
                    OpenQA.Selenium.By.CssSelector("div[contenteditable='true']"),
                };

                OpenQA.Selenium.IWebElement chatbox = null;
                // Selectors run from the most specific to any editable div, and the first
                // displayed match wins; FindElement throws when nothing matches, which the inner
                // catch turns into trying the next selector.
                foreach (var sel in chatSelectors)
                {
                    try
                    {
                        var el = driver.FindElement(sel);
                        if (el.Displayed) { chatbox = el; break; }
                    }
                    catch { }
                }

                if (chatbox == null)
                {
                    log.AppendLine("Chat input not found for paste.");
                    return false;
                }

                // The script focus plus a real click make sure the box owns the caret before the
                // paste.
                js.ExecuteScript("arguments[0].focus()", chatbox);
                chatbox.Click();
                // The pause lets focus settle before SendKeys.SendWait types Ctrl+V into the
                // foreground window, bypassing Selenium; this is why InitProcess raises Chrome
                // first.
                Thread.Sleep(200);

                // Use SendKeys for Ctrl+V (file already put on clipboard)
                System.Windows.Forms.SendKeys.SendWait("^v");
                log.AppendLine("Ctrl+V sent.");
                return true;
            }
            catch (Exception ex) {
                log.AppendLine("Paste error: " + ex.Message);
                return false;
            }
        }

        // =====================================================
        //  METHOD 2: ATTACH MENU (+ button -> Document)
        // =====================================================
        private bool TryAttachMenu(
            OpenQA.Selenium.IWebDriver driver,
            OpenQA.Selenium.IJavaScriptExecutor js,
            string filePath,
            StringBuilder log)
        {
            try
            {
                // Count existing file inputs before click
                int inputsBefore = driver.FindElements(OpenQA.Selenium.By.CssSelector("input[type='file']")).Count;
                log.AppendLine("Inputs before: " + inputsBefore);

                // Step 1: Click the + (attach) button
                OpenQA.Selenium.By[] plusSels = {
                    OpenQA.Selenium.By.CssSelector("span[data-icon='plus']"),
                    OpenQA.Selenium.By.CssSelector("span[data-icon='attach-menu-plus']"),
                    OpenQA.Selenium.By.XPath("//span[@data-icon='plus']"),
                    OpenQA.Selenium.By.XPath("//*[@id='main']/footer//span[contains(@data-icon,'plus')]"),
                };
                foreach (var sel in plusSels)
                {
                    try
                    {
                        js.ExecuteScript("arguments[0].click()", driver.FindElement(sel));
                        Thread.Sleep(400);
                        break;
                    }
                    catch { }
                }

                // Step 2: Click Document menu item
                OpenQA.Selenium.By[] docSels = {
                    OpenQA.Selenium.By.CssSelector("[data-testid='mi-attach-document']"),
                    OpenQA.Selenium.By.XPath("//*[@data-testid='mi-attach-document']"),
                    OpenQA.Selenium.By.XPath("//li[@data-testid='mi-attach-document']"),
                    OpenQA.Selenium.By.XPath("//span[@data-icon='attach-document']"),
                    OpenQA.Selenium.By.XPath("//span[contains(@data-icon,'doc')]"),
                };
                foreach (var sel in docSels)
                {
                    try
                    {
                        var docBtn = driver.FindElement(sel);
                        if (docBtn.Displayed)
                        {
                            js.ExecuteScript("arguments[0].click()", docBtn);
                            Thread.Sleep(400);
                            break;
                        }
                    }
                    catch { }
                }

                // Step 3: Find all file inputs
                var allInputs = driver.FindElements(OpenQA.Selenium.By.CssSelector("input[type='file']"));
                log.AppendLine("Inputs after menu click: " + allInputs.Count);

                // Prefer the input with accept="*" (document input)
                OpenQA.Selenium.IWebElement docInput = null;
                foreach (var inp in allInputs)
                {
                    string accept = inp.GetAttribute("accept") ?? "";
                    if (accept == "*") { docInput = inp; break; }
                }

                // Fallback: use the first file input
                if (docInput == null && allInputs.Count > 0)
                    docInput = allInputs[0];

                if (docInput != null)
                {
                    try
                    {
                        js.ExecuteScript("arguments[0].style.display='block'", docInput);
                        Thread.Sleep(50);
                        docInput.SendKeys(filePath);
                        log.AppendLine("File sent directly to DOM input.");
                        return true;
                    }
                    catch (Exception exIn)
                    {
                        log.AppendLine("DOM input SendKeys failed: " + exIn.Message);
                    }
                }

                log.AppendLine("No file input found on page.");
                return false;
            }
            catch (Exception ex) {
                log.AppendLine("AttachMenu error: " + ex.Message);
                return false;
            }
        }

        // =====================================================
        //  CLICK SEND - multiple selectors
        // =====================================================
        private bool TryClickSend(
            OpenQA.Selenium.IWebDriver driver,
            OpenQA.Selenium.IJavaScriptExecutor js,
            StringBuilder log)
        {
            // METHOD 1: Press Enter (most reliable way to send)
            try
            {
                // Enter goes to the focused element through Selenium, which in the upload preview
                // sends the file.
                new Actions(driver).SendKeys(OpenQA.Selenium.Keys.Return).Perform();
                Thread.Sleep(100);
                log.AppendLine("Enter key sent for send.");

                bool sendGone = true;
                // Check if any send buttons remain
                OpenQA.Selenium.By[] checkS = { 
                    OpenQA.Selenium.By.CssSelector("span[data-icon='send']"), 
                    OpenQA.Selenium.By.CssSelector("div[aria-label='Send']") 
                };
                foreach (var s in checkS)
                    try {
                        if (driver.FindElement(s).Displayed) { sendGone = false; break; }
                    } catch {}
                
                if (sendGone) {
                    log.AppendLine("Sent via Enter!");
                    return true;
                }
            }
            catch (Exception ex) {
                log.AppendLine("Enter send error: " + ex.Message);
            }
            // FALLBACK: Click selectors
            try {
                // Diagnostic only: the script logs up to 10 elements whose data-icon, aria-label
                // (case-insensitive) or data-testid contains "send", and any failure is ignored.
                string selToLog = (string) js.ExecuteScript(@"
                    var result = [];
                    var all = document.querySelectorAll('*');
                    for(var i=0;i<all.length;i++) {
                        var el = all[i];
                        var icon = el.getAttribute('data-icon') || '';
                        var label = el.getAttribute('aria-label') || '';
                        var testid = el.getAttribute('data-testid') || '';
                        if(icon.indexOf('send')>=0 || label.toLowerCase().indexOf('send')>=0 || testid.indexOf('send')>=0) {
                            result.push(el.tagName+':icon='+icon+':label='+label+':testid='+testid);
                            if(result.length>=10) break;
                        }
                    }
                    return result.join('|');
                ");
                log.AppendLine("Send elements found: " + (selToLog ?? "none"));
            } catch { }

            OpenQA.Selenium.By[] sendSels = {
                OpenQA.Selenium.By.CssSelector("span[data-icon='send']"),
                OpenQA.Selenium.By.CssSelector("div[aria-label='Send']"),
                OpenQA.Selenium.By.CssSelector("button[aria-label='Send']"),
                OpenQA.Selenium.By.XPath("//span[@data-icon='send']"),
                OpenQA.Selenium.By.XPath("//div[@aria-label='Send']"),
                OpenQA.Selenium.By.XPath("//button[@aria-label='Send']"),
                OpenQA.Selenium.By.XPath("//*[@data-testid='send']"),
            };

            // One wait object serves every selector, but each Until call gets its own 15 s, so
            // seven misses can take about 7 × 15 = 105 s.
            var wSend = new OpenQA.Selenium.Support.UI.WebDriverWait(driver, TimeSpan.FromSeconds(15));
            foreach (var sel in sendSels)
            {
                try
                {
                    // Wait up to 15s for send button to appear
                    var btn = wSend.Until(d => {
                        // Until keeps polling while this returns null; on timeout it throws, and
                        // the outer catch moves on to the next selector.
                        try {
                            var el2 = d.FindElement(sel);
                            return el2.Displayed ? el2 : null;
                        } catch { return null; }
                    });
                    
                    if (btn != null)
                    {
                        // Clicking by script fires the click even if the button is covered or
                        // outside the viewport.
                        js.ExecuteScript("arguments[0].click()", btn);
                        log.AppendLine("Send clicked: " + sel);
                        return true;
                    }
                }
                catch { }
            }

            // LAST RESORT: Ctrl+Enter as WhatsApp send shortcut (in some versions)
            try
            {
                // Returns true once the key sequence is performed without error; the final return
                // false is reached only if Perform throws.
                new Actions(driver)
                    .KeyDown(OpenQA.Selenium.Keys.Control)
                    .SendKeys(OpenQA.Selenium.Keys.Return)
                    .KeyUp(OpenQA.Selenium.Keys.Control)
                    .Perform();
                Thread.Sleep(1000);
                log.AppendLine("Ctrl+Enter sent.");
                return true;
            }
            catch { }

            return false;
        }

        // =====================================================
        //  WAIT FOR CHAT READY
        // =====================================================
        private bool WaitForChat(OpenQA.Selenium.IWebDriver driver, StringBuilder log, int timeoutSec)
        {
            // Any footer or editable div counts as a loaded chat, and the selectors are tried in
            // this order.
            OpenQA.Selenium.By[] chatReady = {
                OpenQA.Selenium.By.CssSelector("footer"),
                OpenQA.Selenium.By.CssSelector("div[contenteditable='true']"),
                OpenQA.Selenium.By.XPath("//*[@id='main']//footer"),
                OpenQA.Selenium.By.XPath("//*[@id='main']//div[@contenteditable='true']"),
            };

            // Each Until restarts the full timeout, so with 150 s and nothing found the method can
            // take 4 × 150 = 600 s before returning false.
            var wait = new OpenQA.Selenium.Support.UI.WebDriverWait(driver, TimeSpan.FromSeconds(timeoutSec));
            wait.PollingInterval = TimeSpan.FromMilliseconds(100);

            foreach (var sel in chatReady)
            {
                try
                {
                    wait.Until(d => {
                        try { 
                            var el = d.FindElement(sel);
                            return el.Displayed;
                        } catch { return false; }
                    });
                    log.AppendLine("Chat loaded.");
                    return true;
                }
                catch { }
            }

            return false;
        }

        // =====================================================
        //  DISMISS ALL JS ALERTS
        // =====================================================
        private void DismissAlerts(OpenQA.Selenium.IWebDriver driver, StringBuilder log)
        {
            // Accepts up to five stacked JavaScript alerts; when no alert is present,
            // SwitchTo().Alert() throws and the loop ends.
            for (int i = 0; i < 5; i++)
            {
                try {
                    driver.SwitchTo().Alert().Accept();
                    Thread.Sleep(50);
                } catch { break; }
            }
        }

        // =====================================================
        //  FIND CHROMEDRIVER FOLDER
        // =====================================================
        private string FindChromedriverDir(StringBuilder log)
        {
            // Folders are checked in this order and the first one holding chromedriver.exe wins,
            // so a copy next to the assembly takes priority.
            string[] searchPaths = {
                AppDomain.CurrentDomain.BaseDirectory,
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorrariaWhatsapp"),
                @"C:\Program Files\TallyPrime",
                @"C:\Program Files\TallyPrime\NorrariaWhatsapp",
                @"C:\TallyPrime",
            };
            foreach (var p in searchPaths)
            {
                bool ok = !string.IsNullOrEmpty(p)
                       && Directory.Exists(p)
                       && File.Exists(Path.Combine(p, "chromedriver.exe"));
                log.AppendLine((ok ? "[FOUND] " : "[miss]  ") + p);
                if (ok) return p;
            }
            // Null makes InitProcess stop with a chromedriver error before any browser is touched.
            return null;
        }

        // =====================================================
        //  FINISH
        // =====================================================
        private string Done(StringBuilder log, string result)
        {
            // Adds the result and end marker, so the log ends with the same text the caller
            // receives.
            log.AppendLine("\nRESULT: " + result);
            log.AppendLine("[" + DateTime.Now.ToString("HH:mm:ss") + "] ===== END =====\n");
            // WriteAllText replaces the file, so it holds only the latest run; a failed write is
            // ignored and the result is still returned.
            try { File.WriteAllText(LOG_FILE, log.ToString()); } catch { }
            return result;
        }
    }
}
