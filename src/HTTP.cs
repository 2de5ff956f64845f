/*
 * Checks web links found in MARC records and writes an XML report of each link's HTTP status.
 * Validate_URLs can first convert the source through mengine60 into a temporary mnemonic text
 * file. It then scans that text line by line and groups the links by record, pairing each link
 * with its record's title. Each pair goes through HTTPRequest_URL, which fills status fields from
 * the response or the exception, and is written as an escaped record element after the header from
 * Generate_Header.
 */
using System; 
using System.Net; 
using System.IO; 
using System.Text; 
using System.Text.RegularExpressions;
using System.Collections; 
using System.Net.Security; 

using System.Security.Cryptography.X509Certificates;
using mengine60;


namespace check_url
{
	public delegate void ProcessedRecord(object sender, EventArgs e); 
	public class HTTPClass	
	{
		/// <summary>
		/// Holds one link and its check results. Every field except title and url stays null until
		/// HTTPRequest_URL sets it, and a null field is written to the report as empty text.
		/// </summary>
		public struct url_pair
		{
			internal string title; 
			internal string url; 
			internal string statuscode; 
			internal string statusmessage; 
			internal string lastmod; 
			internal string contentlength; 
			internal string error; 
		}
		public enum REPORT_TYPE 
		{
			HTML = 12,
			
			XML = 121
		}
		/// <summary>
		/// Codes returned through lError by Validate_URLs; a failed MARC conversion returns the
		/// negated converter error instead.
		/// </summary>
		public const int NULLFIELDS = 1; 
		public const int ZEROFIELDS = 2; 
		public const int UNDEFINED_FILE = 3;
		public const int UNDEFINED = 99; 
		public event ProcessedRecord UpdateStatus;

		

		/// <summary>
		/// Checked before each line is read in Validate_URLs; it is not checked while links are
		/// being requested.
		/// </summary>
		private bool pAbort_Process;

		private REPORT_TYPE preportType = REPORT_TYPE.HTML;
		private System.Net.WebProxy pProxy;

		private string psXSLT = "";
		private string pMARC_Title = "245"; 
		private bool pIsMARC = true; 
		/// <summary>
		/// Per-request timeout in milliseconds, as HttpWebRequest.Timeout takes it; 25000 is 25
		/// seconds.
		/// </summary>
		private int pTimeout = 25000;

		protected virtual void SendEvent(EventArgs e) {
			if (UpdateStatus != null) {
				UpdateStatus(this, e);
			}
		}


		#region Public Methods
		public HTTPClass() {
			ServicePointManager.CertificatePolicy = new AcceptAllCertificatePolicy();
		}
		
		public REPORT_TYPE reportType
		{
			get{return(preportType);}
			set{preportType=value;}
		}
		public System.Net.WebProxy PublicProxy
		{
			get{return(pProxy);}
			set{pProxy=value;}
		}
		public bool Abort_Process
		{
			get{return(pAbort_Process);}
			set{pAbort_Process=value;}
		}
		public string XSLT_PATH
		{
			get{return(psXSLT);}
			set{psXSLT=value;}
		}
		public string MARC_Title
		{
			get{return(pMARC_Title);}
			set{pMARC_Title=value;}
		}
		public bool IsMARC
		{
			get{return(pIsMARC);}
			set{pIsMARC=value;}
		}
		public int Timeout
		{
			get{return(pTimeout);}
			set{pTimeout=value;}
		}
 		/// <summary>
 		/// Returns true once the report is written. It returns false with lError set for an empty
 		/// destination, a failed conversion, or null or empty fields, and false with lError 0 on
 		/// abort. GetTempFileName creates the temp file at the start, so each exit path deletes it.
 		/// </summary>
 		public bool Validate_URLs(string sSource, string sDest, string[] fields, out int lError)  {
			#region Variables
			url_pair stype = new url_pair();
			int iError = 0;
			int iOut = 0; 
			StreamReader work; 

			lError = 0; 
			
			string mMnemonicFile = sSource;


			string lTempname = System.IO.Path.GetTempFileName();



			
			mengine60.mengine60 oMarc = new mengine60.mengine60();
			
			if (sDest.Trim().Length == 0) {
				lError = UNDEFINED_FILE;
				System.IO.File.Delete(lTempname);
				return false;
			}

			if (IsMARC) 
			{
				// A zero return means failure, with the converter's code in iError; on success the
				// temp file is read instead of the source.
				iOut = oMarc.ReadMarc(ref sSource,ref lTempname,out iError, 4); 
				if (iOut == 0) 
				{
					lError = -iError;
					System.IO.File.Delete(lTempname);
					return(false); 
				}
				mMnemonicFile = lTempname; 

			}

			#endregion
			#region Fields

			if (fields == null) {
				lError = NULLFIELDS; 
				System.IO.File.Delete(lTempname);
				return(false);
			}
			if (fields.Length == 0) {
				lError = ZEROFIELDS; 
				System.IO.File.Delete(lTempname);
				return(false);
			}
			#endregion
			#region Read the file into an array
			ArrayList mList = new ArrayList();
			work = new StreamReader(mMnemonicFile, System.Text.Encoding.UTF8);

			string NextLine = "";
			string Title = ""; 

			ArrayList mURLs = new ArrayList(); 
			// Records are separated by blank lines. Links are held in mURLs and paired with the
			// title only at the record's end, so the title line may come before or after the link
			// lines.
			while(NextLine != null) {


				if (Abort_Process) { 
					work.Close();
					if (System.IO.File.Exists(lTempname)) {
						System.IO.File.Delete(lTempname);
					}
					return false; 
				}
				NextLine = work.ReadLine();

				//Check for the end of the record 
				if (NextLine == null || NextLine.Length == 0) {
					// A record without a title line gets "undefined". The null read at end of file
					// also flushes the last record, and the loop condition then ends the scan.
					if (Title.Trim() == "") {
						Title = "undefined";
					}
					for (int i = 0; i < mURLs.Count; i++) {
						stype.title = Title; 
						stype.url = (string)mURLs[i]; 
						// url_pair is a struct, so Add boxes a copy, and reusing stype does not
						// change earlier entries.
						mList.Add(stype);
					}
					mURLs.Clear();
					Title = "";
					continue;
				}
				
				// Only the first entry is compared with "all". For example, {"856"} scans lines
				// starting "=856", while {"all", "856"} scans every line.
				if (fields[0].ToLower() != "all") {
					#region scan Individual Fields
					for (int i = 0; i < fields.Length;i++) {
						if (NextLine.StartsWith("=" + fields[i])) {
							// Each link ends at the first space or "$".
							Regex linkPattern = new Regex("(http|https)://[^ $]+");
							MatchCollection mc = linkPattern.Matches(NextLine);
					
							foreach (Match m in mc) {
								string mURL = m.Value;
								if (mURL.IndexOf(" ") > -1) {
									mURL = mURL.Substring(0, mURL.IndexOf(" "));
								}
								
								if (mURL.IndexOf("$") > -1) {
									mURL = mURL.Substring(0, mURL.IndexOf("$"));
								}

								mURLs.Add(mURL);
							}
							// Stops at the first matching entry, so a line that matches several
							// entries adds its links only once.
							break;
						}
					}
					#endregion
				} else {
					#region scan All Fields
					Regex linkPattern = new Regex("(http|https)://[^ $]+");
					MatchCollection matchC = linkPattern.Matches(NextLine);
					foreach(Match m in matchC) {
						string mURL = m.Value;

						if (mURL.IndexOf(" ") > -1) {
							mURL = mURL.Substring(0, mURL.IndexOf(" "));
						}

						if (mURL.IndexOf("$") > -1) {
							mURL = mURL.Substring(0, mURL.IndexOf("$"));
						}

						mURLs.Add(mURL); 
					}

				    #endregion
				} //All

				// A title field must start with "=" plus the tag, so a four-character prefix only
				// matches three-character tags.
				if (NextLine.Length >= 4 && NextLine.Substring(0,4) == ("=" + MARC_Title)) {
					int iT = -1; 
					if (int.TryParse(MARC_Title, out iT)) {
						if (iT < 10) {
							// Example: for "=001  abc", Substring(4).Trim() gives "abc".
							Title = NextLine.Substring(4).Trim(); 
						} else {
							// Skips the tag, two spaces, two indicators and a subfield code: for
							// "=245  10$aSample", Substring(10) gives "Sample". Non-numeric tags
							// use the same skip.
							Title = NextLine.Substring(10); 
						}
					} else {
						Title = NextLine.Substring(10); 
					}
				}
			}	
			work.Close();
			#endregion
			#region Process the Checks
			UTF8Encoding enc = new UTF8Encoding();
			// The destination is opened only after parsing ends, so an abort leaves it unwritten.
			StreamWriter stream = new StreamWriter(sDest, false, enc);
			string header = Generate_Header(reportType, XSLT_PATH); 
			stream.WriteLine(header);

			string record = ""; 

			// Links are requested one at a time in the order they were found, and each result is
			// written before the next request starts.
			for (int i = 0; i < mList.Count; i++) {
				stype = (url_pair)mList[i];

				HTTPRequest_URL (ref stype); 
				// statuscode, lastmod and contentlength go into the report without escaping.
				record = "<record>\n" +
					"<title>" + Normalize(stype.title) + "</title>\n" + 
					"<url>" + Normalize(stype.url) + "</url>\n" + 
					"<statuscode>" + stype.statuscode + "</statuscode>\n" + 
					"<statusmessage>" + Normalize(stype.statusmessage) + "</statusmessage>\n" + 
					"<lastmodified>" + stype.lastmod + "</lastmodified>\n" +
					"<contentlength>" + stype.contentlength + "</contentlength>\n" + 
					"<error>" + Normalize(stype.error) + "</error>\n" + 
					"</record>\n"; 

				stream.WriteLine(record);
				// Raised once per checked link, when a handler is attached.
				SendEvent(new EventArgs());
			}
			// Closes the root element that Generate_Header opened.
			stream.WriteLine("</url_validate>");
			stream.Close();
			
			if (System.IO.File.Exists(lTempname)) {
				System.IO.File.Delete(lTempname);
			}
			return(true);
			#endregion
		}
		#endregion 
		#region Private Methods
		#region Web retrieval
		/// <summary>
		/// Fills ptype's status fields in place through ref, and request failures are recorded in
		/// ptype.error.
		/// </summary>
		internal void HTTPRequest_URL(ref url_pair ptype)
		{
			HttpWebRequest httpreq; 
			HttpWebResponse httpresp = null;
			CookieContainer cookiejar;

			try
			{
				// A new container for each call keeps cookies from one link out of the request for
				// the next.
				cookiejar = new CookieContainer();
								
				httpreq =  (HttpWebRequest)WebRequest.Create (ptype.url);
				if (PublicProxy != null) {
					httpreq.Proxy = PublicProxy;
				}

				httpreq.CookieContainer = cookiejar;
				httpreq.Timeout = Timeout;
				httpreq.UserAgent = "MarcEdit 6_1 (MarcEdit 6.1 Web Client"; 
				httpreq.KeepAlive=false;

				httpreq.AllowAutoRedirect = true; 
				httpreq.MaximumAutomaticRedirections = 4; 
				httpreq.AutomaticDecompression = DecompressionMethods.Deflate; 
				
				httpresp = (HttpWebResponse)httpreq.GetResponse();
		
				// Only headers are read; the response is closed after them and the body is never
				// downloaded.
				// The numeric status is stored as text, for example 200 rather than "OK".
				ptype.statuscode = Convert.ToInt32(httpresp.StatusCode).ToString();
				ptype.statusmessage = httpresp.StatusDescription; 
				ptype.lastmod = httpresp.LastModified.ToString();
				ptype.contentlength = httpresp.ContentLength.ToString();
				httpresp.Close();
			}
			catch (System.Net.WebException web)
			{				
				// With a response, such as a 404, statuscode becomes "404". Without one, as on a
				// timeout, it becomes the status name, such as "Timeout".
				if (web.Status != WebExceptionStatus.Success) {

					if (web.Response != null) {
						ptype.statuscode = Convert.ToInt32(((HttpWebResponse)web.Response).StatusCode).ToString();
					} else {
						ptype.statuscode = web.Status.ToString();
					}


					if (web.Response != null) {
						ptype.statusmessage = ((HttpWebResponse)web.Response).StatusDescription;
						web.Response.Close();
					} else {
						ptype.statusmessage = ""; 
					}


					ptype.error = web.Message;
				} else {
					ptype.error = web.ToString();
				}
			}
			catch (System.Exception e)
			{
				// Other failures, such as a malformed URL, set only error and leave statuscode
				// null.
				ptype.error = e.Message;
			}
		}

		#endregion 
		#region Normalize
		/// <summary>
		/// Replaces &amp; first so the entities added after it are not escaped again; for example,
		/// "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c".
		/// </summary>
		private string Normalize(string s) {

			if (s == null) {
				s = ""; 
				return(s);
			}

			s = s.Replace("&", "&amp;");
			s = s.Replace("\"", "&quot;");
			s = s.Replace(">", "&gt;"); 
			s = s.Replace("<", "&lt;"); 

			return(s);
		}
		#endregion
		#region Header Generation 
		
		/// <summary>
		/// HTML adds a stylesheet instruction pointing at sXSLT, while XML adds nothing. The root
		/// element is left open for Validate_URLs to fill.
		/// </summary>
		private string Generate_Header(REPORT_TYPE r, string sXSLT)
		{
			string header = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n"; 
		
			switch (r)
			{
				case REPORT_TYPE.HTML:
					header = header + "<?xml-stylesheet type=\"text/xsl\" href=\"" + sXSLT + "\" ?>\n"; 
					break; 
				
				case REPORT_TYPE.XML:
					break;
			}
			header = header + "<url_validate>\n";

			return(header);
		}
		#endregion 
		#endregion 
	}
	class AcceptAllCertificatePolicy : ICertificatePolicy
   {
        public AcceptAllCertificatePolicy() { }

        public bool CheckValidationResult(ServicePoint sPoint, 
          System.Security.Cryptography.X509Certificates.X509Certificate cert, 
          WebRequest wRequest, int certProb)  {  	
            // Always accept
		    return true;	}
   }
}
