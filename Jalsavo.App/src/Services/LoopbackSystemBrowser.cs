/*
 * Implements the OidcClient IBrowser contract by opening the sign-in start URL through an injected
 * opener and waiting on a local HttpListener for the redirect back to a loopback callback.
 * InvokeAsync checks the callback, listens on its whole origin, answers unrelated requests with a
 * holding reply and returns the first authorization response as a success carrying its full URI.
 * Cancellation, timeouts and listener errors become error results rather than exceptions, and the
 * listener is stopped on every exit path.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Duende.IdentityModel.OidcClient.Browser;

namespace Jalsavo.App.Services;

// Owns only the OAuth loopback receiver. The opener is injectable so tests never
// launch an external browser.
public sealed class LoopbackSystemBrowser : IBrowser
{
    /// <summary>
    /// Called once per sign-in with the start URL; the parameterless constructor uses the
    /// shell-based opener below.
    /// </summary>
    private readonly Action<string> _openBrowser;

    public LoopbackSystemBrowser() : this(OpenSystemBrowser) { }

    public LoopbackSystemBrowser(Action<string> openBrowser)
    {
        _openBrowser = openBrowser ?? throw new ArgumentNullException(nameof(openBrowser));
    }

    public async Task<BrowserResult> InvokeAsync(
        BrowserOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        // A relative, missing or non-loopback end URL returns an error before anything listens or
        // a browser opens.
        if (!Uri.TryCreate(options.EndUrl, UriKind.Absolute, out var callbackUri) ||
            !callbackUri.IsLoopback)
        {
            return Error(BrowserResultType.UnknownError, "The configured OAuth callback is not a loopback URI.");
        }

        using var listener = new HttpListener();
        // The browser may visit the configured origin before navigating to an
        // OIDC provider. Never abort that provider flow merely because its
        // initial request does not carry the OAuth state/code response.
        listener.Prefixes.Add(BuildOriginListenerPrefix(callbackUri));

        try
        {
            // Starting before the opener runs means the port is already bound when the browser is
            // redirected back.
            listener.Start();
            _openBrowser(options.StartUrl);

            HttpListenerContext context;
            Uri? requestUri;
            while (true)
            {
                // The timeout and token apply to each wait separately, so every ignored request
                // restarts the full options.Timeout period; WaitAsync raises TimeoutException or
                // OperationCanceledException, both handled below.
                context = await listener.GetContextAsync().WaitAsync(options.Timeout, cancellationToken);
                requestUri = context.Request.Url;
                if (IsAuthorizationResponse(callbackUri, requestUri))
                {
                    break;
                }

                await WriteIgnoredRequestResponseAsync(context.Response, cancellationToken);
            }

            await WriteBrowserResponseAsync(context.Response, cancellationToken);

            // The whole absolute URI, query included, is returned so the caller can read state,
            // code or error from it.
            return new BrowserResult
            {
                ResultType = BrowserResultType.Success,
                Response = requestUri.AbsoluteUri
            };
        }
        catch (OperationCanceledException)
        {
            // This handler comes before the general one, so a cancelled wait maps to UserCancel.
            return Error(BrowserResultType.UserCancel, "GardeVo sign-in was cancelled.");
        }
        catch (TimeoutException)
        {
            return Error(BrowserResultType.Timeout, "GardeVo sign-in timed out.");
        }
        catch (Exception exception) when (exception is HttpListenerException or InvalidOperationException)
        {
            // Listener failures, including those from Start, report only the exception type name,
            // not its message.
            return Error(BrowserResultType.UnknownError, "Unable to receive the GardeVo callback (" + exception.GetType().Name + ").");
        }
        finally
        {
            if (listener.IsListening)
            {
                listener.Stop();
            }
        }
    }

    /// <summary>
    /// Prefixes must end in a slash, so the callback is reduced to scheme, host and port plus '/':
    /// a callback with path /signin/callback?x=1 on port 7890 yields a prefix ending in :7890/,
    /// which receives every path on that origin.
    /// </summary>
    private static string BuildOriginListenerPrefix(Uri callbackUri) =>
        new UriBuilder(callbackUri)
        {
            Path = "/",
            Query = string.Empty,
            Fragment = string.Empty,
        }.Uri.AbsoluteUri;

    /// <summary>
    /// Path match is ordinal and case-sensitive, and the query needs a non-blank state plus a
    /// non-blank code or error: /callback?state=a&amp;code=b and /callback?state=a&amp;error=x
    /// match, while /callback?state=a and /favicon.ico do not.
    /// </summary>
    private static bool IsAuthorizationResponse(Uri callbackUri, Uri? requestUri)
    {
        if (requestUri is null ||
            !string.Equals(callbackUri.AbsolutePath, requestUri.AbsolutePath, StringComparison.Ordinal))
        {
            return false;
        }

        var parameters = System.Web.HttpUtility.ParseQueryString(requestUri.Query);
        return !string.IsNullOrWhiteSpace(parameters["state"]) &&
            (!string.IsNullOrWhiteSpace(parameters["code"]) ||
             !string.IsNullOrWhiteSpace(parameters["error"]));
    }

    private static async Task WriteIgnoredRequestResponseAsync(
        HttpListenerResponse response,
        CancellationToken cancellationToken)
    {
        var body = Encoding.UTF8.GetBytes("Jalsavo is waiting for the completed GardeVo sign-in.");
        // 202 acknowledges the request while the loop keeps waiting for the real callback.
        response.StatusCode = (int)HttpStatusCode.Accepted;
        response.ContentType = "text/plain; charset=utf-8";
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body, cancellationToken);
        response.Close();
    }

    private static async Task WriteBrowserResponseAsync(
        HttpListenerResponse response,
        CancellationToken cancellationToken)
    {
        var body = Encoding.UTF8.GetBytes("""
<!doctype html>
<html lang="en"><head><meta charset="utf-8"><title>Jalsavo connected</title></head>
<body style="font-family:system-ui;margin:3rem;max-width:42rem">
  <h1>Return to Jalsavo</h1>
  <p>GardeVo sign-in is complete. You can close this browser tab.</p>
</body></html>
""");
        response.StatusCode = (int)HttpStatusCode.OK;
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body, cancellationToken);
        response.Close();
    }

    private static BrowserResult Error(BrowserResultType type, string error) => new()
    {
        ResultType = type,
        Error = error
    };

    private static void OpenSystemBrowser(string url) =>
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
}
