using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace IxroVio.Services;

/// <summary>
/// Google sign-in for a desktop program: the consent page opens in the
/// person's own browser, and Google sends them back to a tiny web page
/// this class runs on this computer just long enough to receive the answer.
///
/// Kept separate from GoogleDriveAuth, which is the part worth testing on
/// any computer: what this class waits for is a person clicking something
/// in their own browser, and that can't be done on demand.
/// </summary>
public static class GoogleLoopback
{
    /// <summary>How long to wait for the browser to come back.</summary>
    static readonly TimeSpan Patience = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Opens the consent page in the browser, then waits for one and only
    /// one visit to this computer's address. Returns what came in, or
    /// nothing on any other path — including not being visited in time,
    /// so nobody is left holding a button that says "Wait".
    /// </summary>
    public static async Task<(string Code, string RedirectUri)?> AskAsync()
    {
        var listener = new HttpListener();
        var port = FreePort();

        // 127.0.0.1, not "localhost": Google's guidance for this kind of
        // sign-in is the literal address, because resolving "localhost"
        // can pick different answers on different machines.
        var redirect = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(redirect);
        // The listener is started before the browser opens, so an answer that comes back fast
        // still finds someone listening.
        listener.Start();

        try
        {
            Process.Start(new ProcessStartInfo(GoogleDriveAuth.ConsentUrl(redirect)) { UseShellExecute = true });

            var incoming = listener.GetContextAsync();
            // The wait races the first request against the time limit. Whichever finishes first
            // decides, and a late visit after the limit is never read.
            var raced = await Task.WhenAny(incoming, Task.Delay(Patience));
            if (raced != incoming)
            {
                return null;
            }

            // The task has already completed here, so awaiting it only unwraps the request.
            var context = await incoming;
            var code = context.Request.QueryString["code"];
            // The browser gets a page whether or not a code came back, so a refusal doesn't leave
            // its tab hanging.
            await AnswerAsync(context, success: code != null);

            // The redirect goes back with the code, because the token exchange has to name the
            // same redirect address that the consent request used.
            return code == null ? null : (code, redirect);
        }
        finally
        {
            // Runs on every path, including the timeout, so the port is freed and the pending wait
            // is ended.
            listener.Stop();
            listener.Close();
        }
    }

    /// <summary>
    /// The page the browser shows once Google has sent the person back,
    /// saying whether the connection went through.
    /// </summary>
    static async Task AnswerAsync(HttpListenerContext context, bool success)
    {
        var body = Encoding.UTF8.GetBytes(
            "<!doctype html><meta charset=utf-8><title>Billoren</title>" +
            "<body style=\"font-family:system-ui;padding:48px;color:#16201C;background:#EFEDE4\">" +
            (success
                ? "<h2>Connected.</h2><p>You can close this tab and go back to Billoren.</p>"
                : "<h2>Nothing was changed.</h2><p>You can close this tab.</p>") +
            "</body>");

        context.Response.ContentType = "text/html; charset=utf-8";
        // A fixed length lets the browser know where the page ends once the response is closed.
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
    }

    // Asked for a free port rather than a fixed one, so nothing else on
    // the machine is in the way. Bound to the loopback address only, so
    // nothing else on the network can reach it.
    static int FreePort()
    {
        // Port 0 makes the system pick an unused port. The probe is stopped straight away so
        // HttpListener can take that port for itself.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int p = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return p;
    }
}
