/*
 * Runs as a short elevated process that enables, extends or disables protection and reports the
 * outcome as a numeric exit code. After the administrator check and argument parsing, it takes a
 * machine-wide named mutex without waiting, so only one broker instance acts at a time. Enable
 * tries to refresh a signed blocklist, applies the best available list through the engine, and
 * then starts a waiting period through the commitment guard. Extend only lengthens that waiting
 * period, and disable is refused while time remains. Every exit after the elevation check goes
 * through Finish, which saves the result, appends a log line and returns the code.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Calmebex.Core;
using Calmebex.Protection;

namespace Calmebex.ProtectionBroker;

/// <summary>
/// Broker elevado e curto de ativação/desativação.
///
/// Contrato de saída (dirigido por código; <see cref="BrokerExitCode"/> é a única fonte):
///   0 sucesso · 2 uso · 3 falha parcial recuperável · 4 recusa segura · 5 erro inesperado ·
///   6 operação concorrente · 7 não elevado · 8 espera de desativação ativa.
/// </summary>
internal static class Program
{
    private const string MutexName = "Global\\Calmebex.ProtectionBroker"; // nome FIXO

    private static int Main(string[] args)
    {
        // Sem elevação: sair SEM tocar em nada.
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
        {
            // A non-elevated run returns 7 directly, without calling Finish, so no result file or
            // log line is written.
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            {
                Console.Error.WriteLine("Este componente precisa ser iniciado com elevação (UAC).");
                return (int)BrokerExitCode.NotElevated;
            }
        }

        ProtectionLayout layout = ProtectionLayout.Production();
        BrokerCommand? command = BrokerCommand.Parse(args);
        if (command is null)
        {
            // Parse returns null for unusable arguments; Finish still records this outcome with
            // exit code 2.
            return Finish(layout, BrokerExitCode.InvalidArguments, null,
                "Uso: Calmebex.ProtectionBroker enable --user-sid <SID> | disable [--user-sid <SID>] | extend [--user-sid <SID>]");
        }

        // The "Global\" prefix makes the mutex visible across sessions, and it is created unowned
        // so that ownership depends only on the WaitOne below.
        var mutex = new Mutex(false, MutexName);
        try
        {
            // A zero timeout makes a second instance fail at once with code 6 instead of queueing
            // behind the first.
            if (!mutex.WaitOne(TimeSpan.Zero))
            {
                return Finish(layout, BrokerExitCode.Busy, null,
                    "Outra operação de proteção já está em andamento.");
            }

            try
            {
                var engine = new ProtectionEngine(layout, new WindowsRegistry(), new WindowsSystemHooks());
                var guard = new CommitmentGuard(layout);
                string pinned = Path.Combine(AppContext.BaseDirectory, "data");

                OperationReport report;
                switch (command.Action)
                {
                    case BrokerAction.Enable:
                    {
                        bool refreshed = false;
                        // A failed refresh is not fatal for the listed exception types; any other
                        // exception reaches the general catch and yields code 5.
                        try
                        {
                            using var http = SignedBlocklist.CreateClient();
                            refreshed = SignedBlocklist.RefreshAsync(layout, http).GetAwaiter().GetResult();
                        }
                        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                                 or IOException or JsonException or CryptographicException
                                                 or FormatException or ArgumentException or InvalidOperationException)
                        {
                            Console.Error.WriteLine("Atualização de lista indisponível (" + ex.GetType().Name +
                                                    "); usando base local verificada.");
                        }

                        // The shipped site and term files next to the executable are passed in;
                        // ReadBest decides which available list to use.
                        Blocklist blocklist = SignedBlocklist.ReadBest(layout,
                            Path.Combine(pinned, "sites.txt"), Path.Combine(pinned, "terms.txt"));
                        report = engine.Enable(blocklist, command.UserSid);
                        report.Steps.Add(refreshed
                            ? "Nova lista assinada verificada e aplicada."
                            : "Base local existente aplicada (offline ou já atualizada).");
                        // The waiting period starts only after Enable returns normally; partial
                        // failures are handled in the catch below.
                        report.Steps.Add(Waiting(guard.AfterEnable()));
                        break;
                    }
                    case BrokerAction.Extend:
                        report = new OperationReport
                        {
                            Action = "extend", Succeeded = true
                        };
                        report.Steps.Add(Waiting(guard.Extend()));
                        break;

                    default: // Disable
                        // The remaining time is checked before the engine is touched, so a
                        // positive value returns 8 with no system change.
                        TimeSpan remaining = guard.RemainingBeforeDisable();
                        if (remaining > TimeSpan.Zero)
                        {
                            return Finish(layout, BrokerExitCode.Locked, null,
                                "A proteção só pode ser desativada depois do fim da espera: faltam " +
                                DurationText.Of(remaining) + ". Nada foi alterado.");
                        }

                        report = engine.Disable(command.UserSid);
                        // The guard is updated only after Disable returns; if Disable throws, the
                        // guard state is left as it was.
                        guard.AfterDisable();
                        break;
                }

                return Finish(layout, BrokerExitCode.Success, report, null);
            }
            catch (ProtectionRefusedException refusal)
            {
                // Recusa segura: NADA foi alterado.
                return Finish(layout, BrokerExitCode.Refused, null, refusal.Message);
            }
            catch (ProtectionPartialFailureException partial)
            {
                // A new guard is created here because the one from the try block is out of scope.
                if (command.Action == BrokerAction.Enable)
                {
                    // O bloqueio quase certamente já está aplicado: a espera não pode ser contornada
                    // emitindo disable logo após o 3.
                    new CommitmentGuard(layout).AfterPartialEnable();
                }

                return Finish(layout, BrokerExitCode.PartialFailure, null, partial.Message);
            }
            catch (Exception ex)
            {
                // Exit code 5 also covers exceptions thrown by the engine or the guard that are
                // not refusals or partial failures. The exception type and message are included in
                // the output.
                return Finish(layout, BrokerExitCode.UnexpectedError, null,
                    "Erro inesperado: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                // ReleaseMutex sits in the inner finally because ownership exists only once
                // WaitOne has succeeded. The outer finally disposes the handle on every path,
                // including Busy.
                mutex.ReleaseMutex();
            }
        }
        finally
        {
            mutex.Dispose();
        }
    }

    /// <summary>
    /// LockedUntil is converted to local time and shown as day/month and hour:minute. The invariant
    /// culture keeps the separators fixed.
    /// </summary>
    private static string Waiting(CommitmentLock value) =>
        string.Create(CultureInfo.InvariantCulture,
            $"Espera antes de desativar: até {value.LockedUntil.ToLocalTime():dd/MM} às {value.LockedUntil.ToLocalTime():HH:mm}.");

    /// <summary>Grava o último resultado (atômico) + log mínimo e encerra com o código do contrato.</summary>
    private static int Finish(ProtectionLayout layout, BrokerExitCode code, OperationReport? report, string? message)
    {
        // FinishedAt is local time with its offset, and it is used as the first field of the log
        // line.
        var result = new BrokerResult(code, DateTimeOffset.Now, report, message);
        try
        {
            new StateStore(layout).EnsureDirectory();
            // The result file is written before the log, so it still reflects this run if
            // appending to the log fails.
            AtomicFile.Write(layout.LastResultFile, result.Serialize());

            Directory.CreateDirectory(layout.LogDirectory);
            // Linha minimizada: SEM lista, SEM host — só auditoria mínima.
            string line = string.Create(CultureInfo.InvariantCulture,
                $"{result.FinishedAt:O}\t{report?.Action ?? "-"}\t{code}\t{message ?? string.Join(" | ", report?.Steps ?? new List<string>())}{Environment.NewLine}");
            // One log file is used per local calendar day. Each line holds the timestamp in
            // round-trip form, the action or "-", the code name, and either the message or the
            // steps joined with " | ".
            File.AppendAllText(Path.Combine(layout.LogDirectory,
                                   "broker-" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                               line, Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                   or ProtectionRefusedException)
        {
            // Write failures of these types are reported only on stderr. The exit code being
            // returned does not change.
            Console.Error.WriteLine("Não foi possível gravar o resultado: " + ex.Message);
        }

        if (message is not null)
        {
            // A successful run with a report passes a null message, so nothing is printed here.
            Console.Error.WriteLine(message);
        }

        return (int)code;
    }
}
