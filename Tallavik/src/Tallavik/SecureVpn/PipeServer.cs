using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using Tallavik.SecureVpn.Core;

namespace Tallavik.SecureVpn;

/// <summary>
/// Betriebs-Pipe des Dienstes. Je Verbindung wird eine Zeile als Anfrage gelesen,
/// zusammen mit dem Namen des anfragenden Kontos bearbeitet und mit einer Zeile beantwortet.
/// </summary>
internal sealed class PipeServer {
    private readonly Func<PipeAnfrage, string, Task<PipeAntwort>> bearbeiten;
    private readonly Protokoll log;

    public PipeServer(Func<PipeAnfrage, string, Task<PipeAntwort>> bearbeiten, Protokoll log) {
        this.bearbeiten = bearbeiten; this.log = log;
    }

    public async Task LaufenAsync(CancellationToken ct) {
        var sicherheit = new PipeSecurity();
        // Angemeldete Benutzer dürfen lesen und schreiben; SYSTEM und Administratoren
        // erhalten Vollzugriff.
        sicherheit.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
        sicherheit.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        sicherheit.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

        while (!ct.IsCancellationRequested) {
            NamedPipeServerStream? pipe = null;
            try {
                // At most 10 instances may exist at once. Beyond that, creation throws, which is
                // logged and retried after one second.
                pipe = NamedPipeServerStreamAcl.Create(PipeProtokoll.Name,
                    PipeDirection.InOut, 10,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, sicherheit);
                await pipe.WaitForConnectionAsync(ct);
                // Ownership passes to BedienenAsync. Clearing pipe keeps the finally from
                // disposing the connected stream.
                var verbunden = pipe;
                pipe = null;
                // Bearbeitung nebenläufig, damit eine Anfrage nicht den Eingang sperrt
                _ = Task.Run(() => BedienenAsync(verbunden, ct), ct);
            } catch (OperationCanceledException) { break; }
            catch (Exception e) {
                log.Schreiben($"Pipe: {e.Message}");
                // ContinueWith swallows the cancellation of the delay, so the loop condition ends
                // the loop instead.
                await Task.Delay(1000, ct).ContinueWith(_ => { });
            } finally { pipe?.Dispose(); }
        }
    }

    private async Task BedienenAsync(NamedPipeServerStream pipe, CancellationToken ct) {
        using (pipe) {
            try {
                using var zeit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // One 10-second limit covers both reading the request and writing the reply.
                zeit.CancelAfter(TimeSpan.FromSeconds(10));
                // leaveOpen is true because the using block above disposes the pipe.
                var leser = new StreamReader(pipe, Encoding.UTF8, false, 1024, true);
                string? zeile = await LeseZeileAsync(leser, zeit.Token);
                string anfragender;
                try { anfragender = pipe.GetImpersonationUserName(); }
                catch { anfragender = "?"; }
                PipeAntwort antwort;
                try {
                    var anfrage = zeile == null ? null
                        : PipeProtokoll.Lesen<PipeAnfrage>(zeile);
                    antwort = anfrage == null
                        ? new PipeAntwort { Fehler = "leere Anfrage" }
                        : await bearbeiten(anfrage, anfragender);
                } catch (Exception e) {
                    // Parse and handler errors go back to the client as Fehler text, not as a
                    // silently closed connection.
                    antwort = new PipeAntwort { Fehler = e.Message };
                }
                byte[] roh = Encoding.UTF8.GetBytes(PipeProtokoll.Zeile(antwort));
                await pipe.WriteAsync(roh, zeit.Token);
                await pipe.FlushAsync(zeit.Token);
                // This waits until the client has read the reply, so disposing the pipe does not
                // cut it off; once the limit has passed, disconnecting ends the wait.
                using (zeit.Token.Register(() => { try { pipe.Disconnect(); } catch (Exception) { } }))
                    pipe.WaitForPipeDrain();
            } catch (Exception) { /* Verbindung abgebrochen – der Dienst bleibt bereit */ }
        }
    }

    /// <summary>
    /// Returns the text before the first '\n', and anything read after it is dropped. For example,
    /// "abc\r\nxyz" gives "abc\r". Without a newline, the rest up to end of stream counts if it has
    /// 1 to 4095 characters. Otherwise the result is null, which is answered as an empty request.
    /// </summary>
    private static async Task<string?> LeseZeileAsync(StreamReader leser, CancellationToken ct) {
        var sb = new StringBuilder();
        char[] zeichen = new char[256];
        // Eine Zeile, begrenzt auf 4096 Zeichen – längere Eingaben werden verworfen
        while (sb.Length < PipeProtokoll.MaxZeichen) {
            int n = await leser.ReadAsync(zeichen.AsMemory(), ct);
            if (n == 0) break;
            sb.Append(zeichen, 0, n);
            int nl = sb.ToString().IndexOf('\n');
            if (nl >= 0) return sb.ToString(0, nl);
        }
        return sb.Length > 0 && sb.Length < PipeProtokoll.MaxZeichen ? sb.ToString() : null;
    }
}
