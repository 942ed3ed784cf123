// Stand-in for the trial service (sign-in by code, the trial's chat, settling, the account), which
// can't be had here. It signs nobody in, makes no token, grants no trial and takes no payment: each
// action is refused with 403 and anything else is 404. Each request is written out as one line.
using System;
using System.IO;
using System.Net;
using System.Text;

string[] actions = ["code", "verify", "logout", "chat", "settle", "account"];
var listener = new HttpListener();
listener.Prefixes.Add(File.ReadAllText(args[0]).Trim());
listener.Start();
while (true)
{
    var context = listener.GetContext();
    string action = context.Request.Url.AbsolutePath.Trim('/');
    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
    Console.WriteLine($"{action} authorization={context.Request.Headers["Authorization"] != null} {body}");
    bool known = context.Request.HttpMethod == "POST" && Array.IndexOf(actions, action) >= 0;
    byte[] reply = known ? Encoding.UTF8.GetBytes($"{{\"error\":\"{action}: no trial is granted by this stand-in\"}}") : [];
    context.Response.StatusCode = known ? 403 : 404;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(reply, 0, reply.Length);
    context.Response.Close();
}
