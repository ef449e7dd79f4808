/*
 * Takes a username, customer number, password and output path, checks that the output file is new
 * and its folder writable, then posts forms to a web API. It opens a session, fetches customer
 * data with the session ID into the output file, and closes the session.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace SYTATRO
{
	class MainClass
	{
		/// <summary>
		/// Negative exit codes for failures before any network call.
		/// </summary>
		const int ERROR_WRONG_NUM_PARAMS = -1;
		const int ERROR_CANNOT_WRITE_FILE = -2;
		const int ERROR_FILE_EXISTS = -3;

		const string QUAMEVIK_HTTP = "https://www.service.example/sk/api/";
		const string QUAMEVIK_SESSION_OPEN = "session/open";
		const string QUAMEVIK_SESSION_CLOSE = "session/close";
		const string QUAMEVIK_CUSTOMERS_GET = "customer/get";

		public static void Main(string[] args)
		{
			// The QUAMEVIK_HTTP environment variable overrides the base URL, which must end with a
			// slash because paths are appended by concatenation.
			string quamevikHttp = Environment.GetEnvironmentVariable("QUAMEVIK_HTTP") ?? QUAMEVIK_HTTP;
			if (args.Length != 4)
			{
				Console.Error.WriteLine("Wrong number of parameters.");
				Environment.Exit(ERROR_WRONG_NUM_PARAMS);
			}

			if (File.Exists(args[3]))
			{
				Console.Error.WriteLine("Output file already exists.");
				Environment.Exit(ERROR_FILE_EXISTS);
			}

			// Probes writability with a GUID-named file, so the real output file is not created
			// early.
			string tempFileName = Path.Combine(Path.GetDirectoryName(args[3]), Guid.NewGuid().ToString() + ".tmp");
			bool canWrite;

			try
			{
				using (File.Create(tempFileName)) { }
				File.Delete(tempFileName);
				canWrite = true;
			}
			catch
			{
				canWrite = false;
			}

			if (!canWrite)
			{
				Console.Error.WriteLine("Cannot write file in designated path.");
				Environment.Exit(ERROR_CANNOT_WRITE_FILE);
			}

			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

			using (var client = new WebClient())
			{
				client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";

				var openArgs = new NameValueCollection();
				openArgs["txtusername"] = args[0];
				openArgs["txtcustomernumber"] = args[1];
				openArgs["txtpassword"] = args[2];

				var response = client.UploadValues(quamevikHttp + QUAMEVIK_SESSION_OPEN, "POST", openArgs);
				var responseStr = Encoding.UTF8.GetString(response);

				// A login error reply becomes the output file, and the exit code is still 0.
				if (responseStr.Contains("ICPKERR:"))
				{
					File.WriteAllText(args[3], responseStr);
					Environment.Exit(0);
				}

				if (responseStr.Contains("SESSIONID:"))
				{
					// For example, "SESSIONID:abc" becomes "abc"; a reply lacking the prefix is
					// sent unchanged.
					responseStr = responseStr.Replace("SESSIONID:", "");
				}

				var getArgs = new NameValueCollection();
				getArgs["sessionID"] = responseStr;

				response = client.UploadValues(quamevikHttp + QUAMEVIK_CUSTOMERS_GET, "POST", getArgs);

				File.WriteAllText(args[3], Encoding.UTF8.GetString(response));


				var closeArgs = new NameValueCollection();
				// responseStr still holds the session ID, because the customer reply went only to
				// the file.
				closeArgs["sessionID"] = responseStr;

				response = client.UploadValues(quamevikHttp + QUAMEVIK_SESSION_CLOSE, "POST", closeArgs);
			}
		}
	}
}
