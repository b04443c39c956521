using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorvaNo.GatewayServer.Configuration;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Support;

/// <summary>The state of the current or last support bundle run, as polled by the UI.</summary>
public sealed record SupportBundleJobSnapshot(
	string Id,
	string State,
	string? FileName,
	long? SizeBytes,
	string? Error,
	DateTimeOffset StartedAt,
	DateTimeOffset? FinishedAt)
{
	public const string Running = "running";
	public const string Succeeded = "succeeded";
	public const string Failed = "failed";
}

/// <summary>
/// At most one bundle in flight. The production runs on a background task with the GATEWAY's
/// stop token — closing the admin UI's tab must not cancel a multi-second collection/scan/write.
/// </summary>
public sealed class SupportBundleJobs
{
	private readonly object _sync = new();
	private SupportBundleJobSnapshot? _current;
	private readonly IHostApplicationLifetime _lifetime;
	private readonly ILogger<SupportBundleJobs> _logger;

	public SupportBundleJobs(IHostApplicationLifetime lifetime, ILogger<SupportBundleJobs> logger)
	{
		_lifetime = lifetime;
		_logger = logger;
	}

	public SupportBundleJobSnapshot? Current { get { lock (_sync) return _current; } }

	public bool TryStart(Func<CancellationToken, Task<SupportBundleAssembler.BundleResult>> work)
	{
		lock (_sync)
		{
			// Only a running job blocks; a succeeded or failed snapshot is simply replaced, so
			// status only ever shows the latest run.
			if (_current is { State: SupportBundleJobSnapshot.Running })
			{
				return false;
			}
			// The Running snapshot is stored inside the lock before the task is queued, so a
			// concurrent second Start sees it and gets 409 rather than starting a duplicate.
			_current = new SupportBundleJobSnapshot(
				Guid.NewGuid().ToString("N"),
				SupportBundleJobSnapshot.Running,
				FileName: null, SizeBytes: null, Error: null,
				StartedAt: DateTimeOffset.UtcNow, FinishedAt: null);
		}

		// Fire-and-forget on the pool, so the run outlives the HTTP request; cancellation comes
		// only from ApplicationStopping, never from the caller's request token.
		_ = Task.Run(async () =>
		{
			try
			{
				// On gateway shutdown the token fires; the resulting cancellation exception lands
				// in the generic catch below and is logged as a failure.
				var result = await work(_lifetime.ApplicationStopping).ConfigureAwait(false);
				Complete(s => s with
				{
					State = SupportBundleJobSnapshot.Succeeded,
					FileName = result.FileName,
					SizeBytes = result.SizeBytes,
					FinishedAt = DateTimeOffset.UtcNow,
				});
			}
			catch (SupportBundleAssembler.BundleAbortedException aborted)
			{
				// A gate abort is an expected outcome, so it is not logged; the message names the
				// gate and file family for the UI.
				Complete(s => s with
				{
					State = SupportBundleJobSnapshot.Failed,
					Error = $"Aborted by the {aborted.Gate} gate at file family '{aborted.Family}'.",
					FinishedAt = DateTimeOffset.UtcNow,
				});
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Support bundle production failed");
				// Only the exception type name reaches the polled snapshot; the full details go to
				// the log above.
				Complete(s => s with
				{
					State = SupportBundleJobSnapshot.Failed,
					Error = "Bundle production failed (" + e.GetType().Name + ").",
					FinishedAt = DateTimeOffset.UtcNow,
				});
			}
		});
		return true;
	}

	private void Complete(Func<SupportBundleJobSnapshot, SupportBundleJobSnapshot> transform)
	{
		lock (_sync)
		{
			// _current is never reset to null once TryStart has set it, so this guard only
			// protects against a Complete without a prior start.
			if (_current is not null)
			{
				_current = transform(_current);
			}
		}
	}
}

/// <summary>
/// Produce a support bundle and download it (POST, not GET: producing one is a write that
/// leaves a file on the gateway's disk). Gated by the <c>AdminOrLocalSession</c> policy.
/// </summary>
[ApiController]
[Authorize(Policy = "AdminOrLocalSession")]
[Route("api/admin/support-bundle")]
public sealed partial class SupportBundleController : ControllerBase
{
	private readonly SupportBundleJobs jobs;
	private readonly SupportBundleAssembler assembler;
	private readonly IOptions<GatewayOptions> options;
	public SupportBundleController(SupportBundleJobs jobs, SupportBundleAssembler assembler, IOptions<GatewayOptions> options)
	{
		this.jobs = jobs;
		this.assembler = assembler;
		this.options = options;
	}

	/// <summary>
	/// STARTS production and answers at once (202). The UI polls <see cref="Status"/> rather
	/// than holding a request open for collection + export + secret-scan; 409 answers a second
	/// caller while a run is in flight. No body is read or required.
	/// </summary>
	[HttpPost]
	public IActionResult Start()
	{
		if (!jobs.TryStart(ct => assembler.ProduceAsync(new SentinelScanner(null), ct)))
		{
			return Conflict(new
			{
				error = "A support bundle is already being produced.",
				job = jobs.Current,
			});
		}
		// Current is non-null here because TryStart has just set it and nothing clears it.
		return Accepted(new { id = jobs.Current!.Id });
	}

	/// <summary>How the current/last run ended — the UI's poll target.</summary>
	[HttpGet]
	public IActionResult Status()
	{
		// The cast to object lets ?? combine the record with the anonymous fallback.
		return Ok((object?)jobs.Current ?? new { state = "none" });
	}

	// Only the gateway's own bundle file names pass, so a request can never name another path.
	[GeneratedRegex(@"^support-bundle-\d{8}-\d{6}\.zip$")]
	private static partial Regex BundleFileNamePattern();

	[HttpGet("download/{fileName}")]
	public IActionResult Download(string fileName)
	{
		if (string.IsNullOrWhiteSpace(fileName) || !BundleFileNamePattern().IsMatch(fileName))
		{
			return BadRequest(new { error = "Not a support bundle file name." });
		}

		var path = Path.Combine(options.Value.DataDirectory, "support", fileName);
		if (!System.IO.File.Exists(path))
		{
			return NotFound(new { error = "That bundle no longer exists (the last 3 are kept)." });
		}
		return PhysicalFile(path, "application/zip", fileName);
	}
}
