namespace Renrelia.Hostpanel.Plugins.Proxmox.Application;

using Renrelia.Hostpanel.Plugins.Proxmox.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Proxmox.Domain.Exceptions;

/// <summary>
/// Waits for a Proxmox VE task or a configuration lock to clear, bounded by the timing's
/// timeout; every delay runs on the <see cref="TimeProvider"/> it is constructed with.
/// </summary>
internal sealed class ProxmoxWaiter
{
    private const string UnknownStateMessage =
        "Proxmox VE reported a task state the plugin does not know.";

    private readonly IProxmoxApi _api;
    private readonly TimeProvider _time;
    private readonly ProxmoxTiming _timing;

    /// <summary>Initializes a new instance of the <see cref="ProxmoxWaiter"/> class.</summary>
    /// <param name="api">The Proxmox VE API.</param>
    /// <param name="time">The clock for delays and the deadline.</param>
    /// <param name="timing">The timing parameters.</param>
    public ProxmoxWaiter(IProxmoxApi api, TimeProvider time, ProxmoxTiming timing)
    {
        _api = api;
        _time = time;
        _timing = timing;
    }

    /// <summary>Waits until the task has finished, throwing when it failed or times out.</summary>
    /// <param name="task">The task to wait for.</param>
    /// <param name="ct">A token that ends the wait.</param>
    public async Task WaitForTaskAsync(ProxmoxTask task, CancellationToken ct)
    {
        await PollAsync(
            () => _api.GetTaskStateAsync(task, ct),
            IsFinished,
            ct);
    }

    /// <summary>Waits until the machine's configuration has no lock, throwing when it times out.</summary>
    /// <param name="node">The node the machine lives on.</param>
    /// <param name="vmid">The machine identifier.</param>
    /// <param name="ct">A token that ends the wait.</param>
    /// <returns>The configuration once it is unlocked.</returns>
    public Task<ProxmoxVmConfig> WaitForUnlockAsync(string node, int vmid, CancellationToken ct)
    {
        return PollAsync(
            () => _api.GetConfigAsync(node, vmid, ct),
            static config => !config.IsLocked,
            ct);
    }

    private async Task<T> PollAsync<T>(
        Func<Task<T>> read,
        Func<T, bool> isDone,
        CancellationToken ct)
    {
        // The deadline is fixed once, before the first read, so a zero timeout still allows
        // exactly one read.
        var deadline = _time.GetUtcNow() + _timing.Timeout;

        while (true)
        {
            var value = await read();
            // Completion is checked before the deadline, so a value that is done on the read at
            // the deadline is still returned.
            if (isDone(value))
            {
                return value;
            }

            if (_time.GetUtcNow() >= deadline)
            {
                throw new ProxmoxTimeoutException();
            }

            // Delays run on the same clock as the deadline. With a 30 s timeout and a 10 s
            // interval, reads fall at 0, 10, 20 and 30 s, and the 30 s read throws unless it is
            // done.
            await Task.Delay(_timing.PollInterval, _time, ct);
        }
    }

    /// <summary>
    /// Throwing from the predicate ends the wait at once, instead of polling until the deadline.
    /// </summary>
    private static bool IsFinished(ProxmoxTaskState state) => state switch
    {
        ProxmoxTaskState.Succeeded => true,
        ProxmoxTaskState.Running => false,
        ProxmoxTaskState.Failed => throw new ProxmoxTaskFailedException(),
        _ => throw new InvalidOperationException(UnknownStateMessage),
    };
}
