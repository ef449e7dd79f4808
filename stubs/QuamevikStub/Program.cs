// Stand-in for the QUAMEVIK web API (session/open, invoice/get, customer/get, session/close), serving data.txt.
using System.Net;
using System.Web;

var rows = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "data.txt")).Select(line => line.Split('|')).ToList();
var sessions = new Dictionary<string, string>();
var listener = new HttpListener();
listener.Prefixes.Add(args[0]);
listener.Start();
Console.WriteLine("Listening on " + args[0]);
while (true)
{
	var context = listener.GetContext();
	var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
	string call = string.Concat(context.Request.Url.Segments[^2..]), reply, outcome;
	if (call == "session/open")
	{
		bool known = rows.Any(r => r[0] == "account" && r[1] == form["txtusername"] && r[2] == form["txtcustomernumber"] && r[3] == form["txtpassword"]);
		string id = Guid.NewGuid().ToString("N");
		if (known)
			sessions[id] = form["txtcustomernumber"];
		reply = outcome = known ? "SESSIONID:" + id : "ICPKERR: wrong user name, customer number or password";
	}
	else if (!sessions.TryGetValue(form["sessionID"] ?? "", out var customer))
		reply = outcome = "ICPKERR: unknown or closed session";
	else if (call == "session/close")
	{
		sessions.Remove(form["sessionID"]);
		reply = outcome = "closed " + form["sessionID"];
	}
	else
	{
		var lines = rows.Where(r => r[1] == customer && (call == "customer/get" ? r[0] == "customer" : call == "invoice/get" && r[0] == "invoice" && r[2] == form["period"])).Select(r => r[^1] + "\n").ToList();
		reply = string.Concat(lines);
		outcome = lines.Count + " lines";
	}
	Console.WriteLine(context.Request.Url.AbsolutePath + " -> " + outcome);
	using (var writer = new StreamWriter(context.Response.OutputStream))
		writer.Write(reply);
}
