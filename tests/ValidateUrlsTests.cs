/*
 * Runs HTTPClass.Validate_URLs end to end against small HTTP servers on loopback and checks the
 * XML report it writes. Each test builds a mnemonic file (or uses the binary sample), calls Run,
 * then reads one element per record back with Column. Serve answers each connection on the thread
 * pool with whatever its answer function returns for the request path. The Url server is built
 * once in a static field and shared by the tests, so its path rules decide most expected status
 * codes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Xsl;
using check_url;
using Xunit;

public class ValidateUrlsTests
{
	/// <summary>
	/// The sample.mrc, report.xsl and test.pfx files are looked up here.
	/// </summary>
	static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
	// One server for the plain links: /missing gives 404, /moved redirects to /a, /slow never
	// answers, anything else (a proxied link too) gives 200.
	static readonly string Url = "http://127.0.0.1:" + Serve(p => p.EndsWith("/missing") ? Reply("404 Not Found") :
		p.EndsWith("/moved") ? Reply("302 Found", "Location: /a\r\n") : p.EndsWith("/slow") ? null : Reply("200 OK")) + "/";

	/// <summary>
	/// Content-Length 2 matches the body "ok", and the fixed Last-Modified is what the date
	/// assertion compares against; extra headers go before the blank line that ends the header
	/// block.
	/// </summary>
	static string Reply(string status, string headers = "") {
		return "HTTP/1.1 " + status + "\r\nContent-Length: 2\r\nLast-Modified: Tue, 01 Dec 2026 10:00:00 GMT\r\n" + headers + "\r\nok";
	}

	/// <summary>
	/// Port 0 lets the system pick a free port, which is returned; a certificate turns the
	/// connection into TLS before the request is read.
	/// </summary>
	static int Serve(Func<string, string> answer, X509Certificate2 cert = null) {
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		// A background thread, so the endless accept loop does not keep the test process alive.
		new Thread(() => {
			while (true) {
				TcpClient client = listener.AcceptTcpClient();
				ThreadPool.QueueUserWorkItem(_ => {
					try {
						Stream s = client.GetStream();
						if (cert != null) {
							SslStream ssl = new SslStream(s);
							ssl.AuthenticateAsServer(cert);
							s = ssl;
						}
						StreamReader r = new StreamReader(s);
						// The second word of the request line is the target; through a proxy it is
						// the full URL, which is why the answers match with EndsWith.
						string reply = answer(r.ReadLine().Split(' ')[1]);
						// The headers are drained up to the blank line before replying.
						while (r.ReadLine() != "") { }
						// A null reply leaves the connection open and unanswered, so the client
						// can only time out.
						if (reply != null) {
							byte[] b = Encoding.ASCII.GetBytes(reply);
							s.Write(b, 0, b.Length);
							client.Close();
						}
					} catch (Exception) { }
				});
			}
		}) { IsBackground = true }.Start();
		return ((IPEndPoint)listener.LocalEndpoint).Port;
	}

	static string Mnemonic(string text) {
		// GetTempFileName creates an empty file, which the text then overwrites.
		string file = Path.GetTempFileName();
		File.WriteAllText(file, text);
		return file;
	}

	static string Run(HTTPClass h, string source, params string[] fields) {
		string report = Path.GetTempFileName();
		int error;
		// Any failure fails the test here; the error code is not checked.
		Assert.True(h.Validate_URLs(source, report, fields, out error));
		return report;
	}

	static string[] Column(string report, string name) {
		return XDocument.Load(report).Root.Elements("record").Select(e => e.Element(name).Value).ToArray();
	}

	[Fact]
	public void BinaryMarcGivesEachRecordsTitleAndLinks() {
		// The proxy points at the local server, so the catalog.invalid links still answer; the
		// third record has no title field, hence "undefined".
		string report = Run(new HTTPClass { PublicProxy = new WebProxy(Url) }, Path.Combine(Dir, "sample.mrc"), "856");
		Assert.Equal(new[] { "Café guide$cby A.", "Café guide$cby A.", "undefined" }, Column(report, "title"));
		Assert.Equal(new[] { "http://catalog.invalid/one", "http://catalog.invalid/two", "http://catalog.invalid/three" }, Column(report, "url"));
	}

	[Fact]
	public void MnemonicFileIsReadAsIs() {
		string report = Run(new HTTPClass { IsMARC = false }, Mnemonic("=245  10$aPlain$cB.\n=856  40$u" + Url + "a\n\n"), "856");
		Assert.Equal(new[] { "Plain$cB." }, Column(report, "title"));
		Assert.Equal(new[] { Url + "a" }, Column(report, "url"));
		// A short line is passed over, and the last line is read though no empty line follows it.
		Assert.Equal(new[] { Url + "b" }, Column(Run(new HTTPClass { IsMARC = false }, Mnemonic("=9\n=856  40$u" + Url + "b\n"), "856"), "url"));
	}

	[Fact]
	public void FieldsListTagsOrAll() {
		string file = Mnemonic("=500  ##$aSee " + Url + "b and " + Url + "c\n=856  40$u" + Url + "a\n\n");
		Assert.Equal(new[] { Url + "a" }, Column(Run(new HTTPClass { IsMARC = false }, file, "856"), "url"));
		// With "all", links are also picked out of free text, in field order.
		Assert.Equal(new[] { Url + "b", Url + "c", Url + "a" }, Column(Run(new HTTPClass { IsMARC = false }, file, "all"), "url"));
	}

	[Fact]
	public void MarcTitleDefaultsTo245AndTakesAControlFieldWhole() {
		string file = Mnemonic("=001  rec9\n=245  10$aDefault\n=856  40$u" + Url + "a\n\n");
		Assert.Equal(new[] { "Default" }, Column(Run(new HTTPClass { IsMARC = false }, file, "856"), "title"));
		// A control field has no indicators or subfields, so its whole value becomes the title.
		Assert.Equal(new[] { "rec9" }, Column(Run(new HTTPClass { IsMARC = false, MARC_Title = "001" }, file, "856"), "title"));
	}

	[Fact]
	public void ReportTypeSetsTheStylesheetLineAndTextIsEscaped() {
		string file = Mnemonic("=245  10$aFish & <chips> \"to go\"\n=856  40$u" + Url + "a\n\n");
		// The XML report type leaves out the stylesheet instruction.
		Assert.DoesNotContain("xml-stylesheet", File.ReadAllText(Run(new HTTPClass { IsMARC = false, reportType = HTTPClass.REPORT_TYPE.XML }, file, "856")));
		string report = Run(new HTTPClass { IsMARC = false, XSLT_PATH = "report.xsl" }, file, "856");
		Assert.Contains("<?xml-stylesheet type=\"text/xsl\" href=\"report.xsl\" ?>", File.ReadAllText(report));
		Assert.Equal(new[] { "Fish & <chips> \"to go\"" }, Column(report, "title"));
		XslCompiledTransform xsl = new XslCompiledTransform();
		xsl.Load(Path.Combine(Dir, "report.xsl"));
		StringWriter html = new StringWriter();
		xsl.Transform(report, null, html);
		// The stylesheet must escape the title again when it writes HTML.
		Assert.Contains("<td>Fish &amp; &lt;chips&gt; \"to go\"</td>", html.ToString());
	}

	[Fact]
	public void LinkResultsCarryStatusMessageDateLengthAndError() {
		// Starting and stopping a listener frees a port nobody listens on, giving ConnectFailure.
		TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
		closed.Start();
		closed.Stop();
		// The https server's certificate is self-signed.
		int https = Serve(p => Reply("200 OK"), new X509Certificate2(Path.Combine(Dir, "test.pfx"), ""));
		string report = Run(new HTTPClass { IsMARC = false }, Mnemonic("=856  40$u" + Url + "a$u" + Url + "missing$u" + Url +
			"moved\n=856  40$uhttp://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port + "/$uhttps://127.0.0.1:" + https + "/a\n\n"), "856");
		// The /moved link follows its redirect to /a and so reports 200.
		Assert.Equal(new[] { "200", "404", "200", "ConnectFailure", "200" }, Column(report, "statuscode"));
		Assert.Equal(new[] { "OK", "Not Found", "OK", "", "OK" }, Column(report, "statusmessage"));
		// The header date is GMT, while the report holds local time.
		Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc).ToLocalTime(), DateTime.Parse(Column(report, "lastmodified")[0]));
		Assert.Equal("2", Column(report, "contentlength")[0]);
		Assert.Equal("", Column(report, "error")[0]);
		Assert.Contains("404", Column(report, "error")[1]);
	}

	[Fact]
	public void ProxyAnswersForAnUnknownHostAndASilentServerTimesOut() {
		Assert.Equal(new[] { "200" }, Column(Run(new HTTPClass { IsMARC = false, PublicProxy = new WebProxy(Url) },
			Mnemonic("=856  40$uhttp://nowhere.invalid/a\n\n"), "856"), "statuscode"));
		// The /slow path never replies, so a Timeout of 1000 yields "Timeout".
		Assert.Equal(new[] { "Timeout" }, Column(Run(new HTTPClass { IsMARC = false, Timeout = 1000 },
			Mnemonic("=856  40$u" + Url + "slow\n\n"), "856"), "statuscode"));
	}

	[Fact]
	public void UpdateStatusIsRaisedOncePerLink() {
		HTTPClass h = new HTTPClass { IsMARC = false };
		int raised = 0;
		h.UpdateStatus += (sender, e) => raised++;
		Run(h, Mnemonic("=856  40$u" + Url + "a$u" + Url + "b\n\n"), "856");
		// Two $u subfields in one field give two events.
		Assert.Equal(2, raised);
	}

	[Fact]
	public void AbortSetBeforeTheCallWritesNoReport() {
		string report = Path.GetTempFileName();
		// Deleting the temp file lets File.Exists show whether a report was created.
		File.Delete(report);
		int error;
		Assert.False(new HTTPClass { IsMARC = false, Abort_Process = true }.Validate_URLs(Mnemonic("=856  40$u" + Url + "a\n\n"), report, new[] { "856" }, out error));
		Assert.False(File.Exists(report));
	}

	[Fact]
	public void BadInputGivesItsErrorCode() {
		string file = Mnemonic("=856  40$u" + Url + "a\n\n"), report = Path.GetTempFileName();
		HTTPClass h = new HTTPClass();
		int error;
		Assert.False(h.Validate_URLs(file, " ", new[] { "856" }, out error));
		Assert.Equal(HTTPClass.UNDEFINED_FILE, error);
		// Without IsMARC set to false, the mnemonic text is read as binary MARC and fails with a
		// negative code.
		Assert.False(h.Validate_URLs(file, report, new[] { "856" }, out error));
		Assert.True(error < 0);
		h.IsMARC = false;
		// A null field list and an empty one give different codes.
		Assert.False(h.Validate_URLs(file, report, null, out error));
		Assert.Equal(HTTPClass.NULLFIELDS, error);
		Assert.False(h.Validate_URLs(file, report, new string[0], out error));
		Assert.Equal(HTTPClass.ZEROFIELDS, error);
	}
}
