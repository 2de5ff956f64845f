using System;
using System.IO;
using System.Linq;
using check_url;

namespace Example
{
	// Checks the links of a MARC file and writes the HTML report: Example.exe SOURCE REPORT [TAG ...]
	class Program
	{
		static int Main(string[] args) {
			if (args.Length < 2) {
				Console.WriteLine("usage: Example.exe SOURCE REPORT [TAG ...]");
				return(1);
			}
			HTTPClass check = new HTTPClass();
			// .mrk is mnemonic text; anything else is binary MARC.
			check.IsMARC = Path.GetExtension(args[0]).ToLower() != ".mrk";
			check.XSLT_PATH = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "report.xsl")).AbsoluteUri;
			int iChecked = 0;
			check.UpdateStatus += delegate { Console.WriteLine("checked link " + ++iChecked); };

			int lError;
			if (!check.Validate_URLs(args[0], args[1], args.Skip(2).ToArray(), out lError)) {
				Console.WriteLine("error code " + lError);
				return(1);
			}
			Console.WriteLine("report: " + Path.GetFullPath(args[1]));
			return(0);
		}
	}
}
