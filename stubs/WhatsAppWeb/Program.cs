// Stand-in for WhatsApp Web (https://web.whatsapp.com), a server that can't be had here. It serves
// HTTPS on 127.0.0.1 (port: setting WHATSAPP_STUB_PORT, default 8443) with a self-signed
// certificate for web.whatsapp.com made at start, and holds only what InvoiceWhatsappSender looks
// for: the login screen with its QR canvas, the chat with its message box and send control, and
// the upload preview that a pasted file opens. A browser is linked when it holds the lasting cookie
// that a click on the QR sets (the click stands in for scanning it with a phone). Every message
// received is kept per number, shown in that chat and appended as one line to the outbox file
// (setting WHATSAPP_OUTBOX, default outbox.txt): the number, a tab, then the entry.
using System.Net;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;

var builder = WebApplication.CreateBuilder(args);
int port = builder.Configuration.GetValue("WHATSAPP_STUB_PORT", 8443);
string outbox = builder.Configuration["WHATSAPP_OUTBOX"] ?? "outbox.txt";
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(MakeCertificate())));
var app = builder.Build();
var chats = new Dictionary<string, List<string>>();

foreach (var path in new[] { "/", "/send" })
    app.MapGet(path, (HttpContext c, string? phone) =>
        Results.Content(c.Request.Cookies.ContainsKey("wa_linked") ? ChatPage(phone ?? "") : LoginPage,
            MediaTypeNames.Text.Html));

// A message from the chat: form field "text", and "file" when it comes from the upload preview,
// where the text is the file's caption.
app.MapPost("/send", async (HttpContext c, string phone) =>
{
    var form = await c.Request.ReadFormAsync();
    string text = form["text"].ToString();
    var file = form.Files.GetFile("file");
    string entry = file == null ? text : "[file " + file.FileName + ", " + file.Length + " bytes] " + text;
    lock (chats)
    {
        if (!chats.TryGetValue(phone, out var list)) chats[phone] = list = new List<string>();
        list.Add(entry);
        File.AppendAllText(outbox, phone + "\t" + entry.ReplaceLineEndings(" ") + "\n");
    }
    return Results.Text(entry);
});

app.Run();

string ChatPage(string phone)
{
    var html = HtmlEncoder.Default;
    string messages;
    lock (chats)
        messages = string.Concat((chats.GetValueOrDefault(phone) ?? new List<string>())
            .Select(m => "<div class=\"message-out\">" + html.Encode(m) + "</div>"));
    return "<!DOCTYPE html><html><head><title>WhatsApp</title>"
        + "<style>footer div, #preview { border: 1px solid #999; min-height: 1.5em; margin: 4px 0 }</style></head><body>"
        + "<div id=\"main\"><header>" + html.Encode(phone) + "</header>"
        + "<div id=\"messages\">" + messages + "</div>"
        + "<footer><div contenteditable=\"true\" data-tab=\"10\"></div></footer></div>"
        + "<script>var phone = " + System.Text.Json.JsonSerializer.Serialize(phone) + ";" + ChatScript + "</script>"
        + "</body></html>";
}

static X509Certificate2 MakeCertificate()
{
    var request = new CertificateRequest("CN=web.whatsapp.com", RSA.Create(2048), HashAlgorithmName.SHA256,
        RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("web.whatsapp.com");
    request.CertificateExtensions.Add(names.Build());
    return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
}

partial class Program
{
    // The QR is drawn at random, as a new code is each time; a click on it links this browser.
    const string LoginPage = """
        <!DOCTYPE html><html><head><title>WhatsApp</title></head><body>
        <div class="landing-wrapper"><p>Scan the code with WhatsApp on your phone (here: click it).</p>
        <canvas aria-label="Scan me!" width="264" height="264"></canvas></div>
        <script>
        var canvas = document.querySelector('canvas'), g = canvas.getContext('2d');
        for (var y = 0; y < 33; y++) for (var x = 0; x < 33; x++) if (Math.random() < 0.5) g.fillRect(x * 8, y * 8, 8, 8);
        canvas.onclick = function () {
          document.cookie = 'wa_linked=1; max-age=31536000; path=/; secure';
          location.reload();
        };
        </script></body></html>
        """;

    // The send control shows only while the box holds text; Enter in the box sends the text.
    // Pasting a file opens the upload preview, whose caption takes the keys typed next; Enter
    // there, or a click on its send control, sends the file with the caption.
    const string ChatScript = """
        var box = document.querySelector('footer [contenteditable]'), footer = box.parentNode, boxSend = null;
        function post(form) {
          fetch('/send?phone=' + encodeURIComponent(phone), { method: 'POST', body: form, keepalive: !form.has('file') })
            .then(function (r) { return r.text(); })
            .then(function (entry) {
              var d = document.createElement('div');
              d.className = 'message-out';
              d.textContent = entry;
              document.getElementById('messages').appendChild(d);
            });
        }
        function sendControl(parent, onSend) {
          var s = document.createElement('span');
          s.setAttribute('data-icon', 'send');
          s.textContent = '\u27a4';
          s.onclick = onSend;
          return parent.appendChild(s);
        }
        function onEnter(el, onSend) {
          el.addEventListener('keydown', function (e) { if (e.key === 'Enter') { e.preventDefault(); onSend(); } });
        }
        function update() {
          var hasText = box.innerText.trim() !== '';
          if (hasText && !boxSend) boxSend = sendControl(footer, sendText);
          if (!hasText && boxSend) { boxSend.remove(); boxSend = null; }
        }
        function sendText() {
          var text = box.innerText.trim();
          if (!text) return;
          box.textContent = '';
          update();
          var form = new FormData();
          form.append('text', text);
          post(form);
        }
        box.addEventListener('input', update);
        onEnter(box, sendText);
        box.addEventListener('paste', function (e) {
          var file = e.clipboardData.files[0];
          if (!file) return;
          e.preventDefault();
          var preview = document.createElement('div');
          preview.id = 'preview';
          preview.innerHTML = '<div class="file-name"></div><input class="caption" placeholder="Add a caption">';
          preview.firstChild.textContent = file.name;
          var caption = preview.lastChild;
          function sendFile() {
            var form = new FormData();
            form.append('file', file);
            form.append('text', caption.value);
            post(form);
            preview.remove();
            box.focus();
          }
          onEnter(caption, sendFile);
          sendControl(preview, sendFile);
          document.body.appendChild(preview);
          caption.focus();
        });
        """;
}
