using System.IO.Pipes;

namespace Zenrelix.App.Services;

/// <summary>
/// Una sola copia dell'app per utente: la prima tiene un mutex con nome e ascolta su una named pipe; una copia
/// successiva lo trova già preso, manda un segnale sulla pipe (la prima rialza la finestra) e si chiude.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private static readonly string Name = "ZenreLix.App." + Environment.UserName;
    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _cts = new();

    public bool IsFirstInstance { get; }

    public SingleInstance()
    {
        _mutex = new Mutex(true, Name, out var createdNew);
        IsFirstInstance = createdNew;
    }

    /// <summary>Avvisa la copia in esecuzione; se non risponde entro 2 secondi si rinuncia.</summary>
    public void SignalExisting()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out);
            pipe.Connect(2000);
            pipe.WriteByte(1);
        }
        catch { /* la prima copia non ascolta (ancora): niente da rialzare */ }
    }

    /// <summary>Ascolta in background i segnali delle copie successive e per ognuno chiama <paramref name="onSignal"/>.</summary>
    public void StartListening(Action onSignal) => _ = Task.Run(async () =>
    {
        try
        {
            while (true)
            {
                await using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(_cts.Token);
                var buf = new byte[1];
                if (await pipe.ReadAsync(buf, _cts.Token) == 0) continue;
                try { onSignal(); } catch { /* finestra in chiusura */ }
            }
        }
        catch { /* Dispose: ascolto finito */ }
    });

    public void Dispose()
    {
        _cts.Cancel();
        if (IsFirstInstance) _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
