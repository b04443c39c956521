namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// Runs one local-models job at a time (an Ollama install or a model pull) in the background and
/// keeps its latest <see cref="OllamaJobSnapshot"/> for polling. The job reports progress through
/// <c>report(phase, percent, message)</c>; an exception from the job marks it failed.
/// </summary>
public sealed class OllamaJobRunner
{
    private readonly object _sync = new();
    private OllamaJobSnapshot? _current;

    /// <summary>The running job, or the last finished one; null before the first job.</summary>
    public OllamaJobSnapshot? Current
    {
        get { lock (_sync) return _current; }
    }

    /// <summary>
    /// Starts <paramref name="work"/> unless a job is still running; false when one is.
    /// </summary>
    public bool TryStart(string kind, string target, Func<Action<string, int, string>, CancellationToken, Task> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        string id;
        lock (_sync)
        {
            if (_current is { State: OllamaJobSnapshot.Running })
            {
                return false;
            }

            id = Guid.NewGuid().ToString("N");
            _current = new OllamaJobSnapshot(id, kind, target, OllamaJobSnapshot.Running,
                null, -1, null, null, DateTimeOffset.UtcNow, null);
        }

        // The job outlives the request that started it, so it gets no request token.
        _ = Task.Run(async () =>
        {
            try
            {
                await work((phase, percent, message) => Update(id, s => s with { Phase = phase, Percent = percent, Message = message }),
                    CancellationToken.None).ConfigureAwait(false);
                Update(id, s => s with { State = OllamaJobSnapshot.Succeeded, FinishedAt = DateTimeOffset.UtcNow });
            }
            catch (Exception ex)
            {
                Update(id, s => s with { State = OllamaJobSnapshot.Failed, Error = ex.Message, FinishedAt = DateTimeOffset.UtcNow });
            }
        });
        return true;
    }

    private void Update(string id, Func<OllamaJobSnapshot, OllamaJobSnapshot> change)
    {
        lock (_sync)
        {
            if (_current is not null && _current.Id == id)
            {
                _current = change(_current);
            }
        }
    }
}
