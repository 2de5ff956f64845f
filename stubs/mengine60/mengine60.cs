// Replacement for the MARC engine mengine60, which can't be had here: it turns the binary
// MARC (ISO 2709) records of a file into mnemonic text, a line a field and an empty line
// after each record, as check_url reads it.
using System;
using System.IO;
using System.Text;

namespace mengine60
{
	public class mengine60
	{
		// Returns 1 on success; 0 on failure, with error 1 when the source can't be read and 2 when
		// it holds no MARC record.
		public int ReadMarc(ref string source, ref string dest, out int error, int option) {
			byte[] data;
			StringBuilder text = new StringBuilder();
			error = 0;
			try {
				data = File.ReadAllBytes(source);
			} catch (Exception) {
				error = 1;
				return(0);
			}
			try {
				int start = 0;
				for (int end = Array.IndexOf(data, (byte)0x1D); end > -1; end = Array.IndexOf(data, (byte)0x1D, start)) {
					while (data[start] <= ' ') {
						start++;
					}
					string leader = Encoding.ASCII.GetString(data, start, 24);
					int iBase = int.Parse(leader.Substring(12, 5));
					text.AppendLine("=LDR  " + leader);
					for (int d = start + 24; data[d] != 0x1E; d += 12) {
						string entry = Encoding.ASCII.GetString(data, d, 12);
						// Control fields hold no subfields; a data field's indicators come first.
						string field = Encoding.UTF8.GetString(data, start + iBase + int.Parse(entry.Substring(7, 5)),
							int.Parse(entry.Substring(3, 4))).TrimEnd('\x1E');
						text.AppendLine("=" + entry.Substring(0, 3) + "  " + field.Replace('\x1F', '$'));
					}
					text.AppendLine();
					start = end + 1;
				}
			} catch (Exception) {
				error = 2;
				return(0);
			}
			if (text.Length == 0) {
				error = 2;
				return(0);
			}
			File.WriteAllText(dest, text.ToString());
			return(1);
		}
	}
}
