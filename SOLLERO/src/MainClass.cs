/*
 * Logs in to a web API with credentials given on the command line, fetches invoices for one
 * period, saves the reply to a new output file, then closes the session. Before any network call,
 * Main checks for exactly five arguments, refuses an existing output file and probes write access
 * to its folder, exiting with a negative code on each failure. All three POST calls share one
 * WebClient, and the later two reuse the session ID taken from the first reply.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Specialized;

namespace SOLLERO
{
	class MainClass
	{
		private const int ERROR_WRONG_NUM_PARAMS = -1;
		private const int ERROR_CANNOT_WRITE_FILE = -2;
		private const int ERROR_FILE_EXISTS = -3;

		private const string QUAMEVIK_HTTP = "https://www.invoiceportal.example/sk/api/";
		private const string QUAMEVIK_SESSION_OPEN = "session/open";
		private const string QUAMEVIK_SESSION_CLOSE = "session/close";
		private const string QUAMEVIK_INVOICES_GET = "invoice/get";

		public static void Main(string[] args)
		{
			string sessionID;
			// When the variable is set it replaces the base URL, and endpoint paths are appended
			// directly, so it needs a trailing slash.
			string quamevikHttp = Environment.GetEnvironmentVariable("QUAMEVIK_HTTP") ?? QUAMEVIK_HTTP;

			// Expected order: user name, customer number, password, period, output file path.
			if (args.Length != 5)
			{
				Console.Error.WriteLine("Wrong number of parameters.");
				Environment.Exit(ERROR_WRONG_NUM_PARAMS);
			}

			// test file with output path

			if (File.Exists(args[4]))
			{
				Console.Error.WriteLine("Output file already exists.");
				Environment.Exit(ERROR_FILE_EXISTS);
			}

			// A randomly named file tests write access without touching the output name.
			String tmpfile = Path.Combine(Path.GetDirectoryName(args[4]), Guid.NewGuid().ToString() + ".tmp");

			try
			{
				using (File.Create(tmpfile))
				{
				}

				File.Delete(tmpfile);
			}
			catch
			{
				Console.Error.WriteLine("Cannot write file in designated path.");
				Environment.Exit(ERROR_CANNOT_WRITE_FILE);
			}

			// start api transaction

			using (var client = new WebClient())
			{
				client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";

				/* OPEN session */
				var parameters = new NameValueCollection();

				parameters["txtusername"] = args[0];
				parameters["txtcustomernumber"] = args[1];
				parameters["txtpassword"] = args[2];


				var response = client.UploadValues(quamevikHttp + QUAMEVIK_SESSION_OPEN, "POST", parameters);

				string responseString = Encoding.UTF8.GetString(response);
				// An error reply is saved as the output file, and the run still exits with 0.
				if (responseString.Contains("ICPKERR:"))
				{
					File.WriteAllText(args[4], responseString);
					Environment.Exit(0);
				}
				else if (responseString.Contains("SESSIONID:"))
				{
					// Only the marker is removed. If neither marker appears, the whole reply
					// becomes the session ID.
					responseString = responseString.Replace("SESSIONID:", "");
				}

				sessionID = responseString;

				/* GET invoices */
				parameters = new NameValueCollection();

				parameters["sessionID"] = sessionID;
				parameters["period"] = args[3];

				response = client.UploadValues(quamevikHttp + QUAMEVIK_INVOICES_GET, "POST", parameters);

				// The invoices are written before the close call, so a failing close still leaves
				// them on disk.
				File.WriteAllText(args[4], Encoding.UTF8.GetString(response));

				/* CLOSE session */
				parameters = new NameValueCollection();

				parameters["sessionID"] = sessionID;

				response = client.UploadValues(quamevikHttp + QUAMEVIK_SESSION_CLOSE, "POST", parameters);
			}
		}
	}
}
