using NorvaNo.GatewayServer.Configuration;
using NorvaNo.GatewayServer.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// Handles storage and retrieval of uploaded files in the chat system.
/// Files are stored on disk under DataDirectory/uploads/{sessionId}/{fileId}/{sanitizedName}.
/// </summary>
public sealed class ChatFileStorageService
{
    private readonly GatewayDbContext _db;
    private readonly IOptions<GatewayOptions> _options;
    private readonly ILogger<ChatFileStorageService> _logger;

    // MIME type whitelist
    private static readonly HashSet<string> AllowedImageTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "image/jpeg", "image/png", "image/gif", "image/webp"
    };

    private static readonly HashSet<string> AllowedDocumentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "text/plain", "text/markdown", "text/html", "text/csv",
        "application/json", "application/pdf"
    };

    // Size limits (bytes)
    public const long MaxImageBytes = 10 * 1024 * 1024; // 10 MB
    public const long MaxDocumentBytes = 5 * 1024 * 1024; // 5 MB
    /// <summary>
    /// This is not enforced in this class; callers compare it with GetSessionTotalBytesAsync.
    /// </summary>
    public const long MaxSessionBytes = 50 * 1024 * 1024; // 50 MB per session

    public ChatFileStorageService(
        GatewayDbContext db,
        IOptions<GatewayOptions> options,
        ILogger<ChatFileStorageService> logger)
    {
        _db = db;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Returns true if the MIME type is in the whitelist (image OR document).
    /// </summary>
    public bool IsAllowedType(string contentType)
    {
        // Both sets ignore case, so "IMAGE/PNG" is accepted.
        return AllowedImageTypes.Contains(contentType) || AllowedDocumentTypes.Contains(contentType);
    }

    /// <summary>
    /// Returns true if the MIME type is an image type.
    /// </summary>
    public bool IsImageType(string contentType)
    {
        return AllowedImageTypes.Contains(contentType);
    }

    /// <summary>
    /// Returns the maximum allowed size for the given content type.
    /// </summary>
    public long MaxBytesForType(string contentType)
    {
        // Any type that is not an image gets the document limit, including types that
        // IsAllowedType rejects, so callers check the type first.
        return IsImageType(contentType) ? MaxImageBytes : MaxDocumentBytes;
    }

    /// <summary>
    /// Stores a file to disk and creates a ChatFileEntity record.
    /// </summary>
    public async Task<ChatFileEntity> StoreFileAsync(
        string sessionId,
        string fileName,
        string contentType,
        Stream content,
        CancellationToken ct)
    {
        var fileId = Guid.NewGuid().ToString("N");
        var sanitizedName = SanitizeFileName(fileName);
        // The fresh 32-character hex fileId gives each upload its own folder, so two uploads with
        // the same sanitized name in one session never overwrite each other.
        var relativePath = Path.Combine("uploads", sessionId, fileId, sanitizedName);
        var absolutePath = Path.Combine(_options.Value.DataDirectory, relativePath);

        // Ensure directory exists
        var directory = Path.GetDirectoryName(absolutePath)!;
        Directory.CreateDirectory(directory);

        // Write file to disk
        long size;
        // File.Create truncates an existing file, but with a new fileId the path is always fresh.
        await using (var fileStream = File.Create(absolutePath))
        {
            await content.CopyToAsync(fileStream, ct);
            // Size is the number of bytes actually written, not a length claimed by the caller.
            // With a 3 MB stream, SizeBytes is 3145728.
            size = fileStream.Length;
        }

        var entity = new ChatFileEntity
        {
            FileId = fileId,
            SessionId = sessionId,
            FileName = sanitizedName,
            ContentType = contentType,
            SizeBytes = size,
            StoragePath = relativePath
        };

        _db.ChatFiles.Add(entity);
        // If saving fails, the file already written to disk has no row and is never found by the
        // orphan cleanup.
        await _db.SaveChangesAsync(ct);

        _logger.LogDebug(
            "Stored file {FileId} ({ContentType}, {Size} bytes) for session {SessionId}",
            fileId, contentType, size, sessionId);

        return entity;
    }

    /// <summary>
    /// Retrieves a file entity by its ID.
    /// </summary>
    public async Task<ChatFileEntity?> GetFileByIdAsync(string fileId, CancellationToken ct)
    {
        return await _db.ChatFiles.FirstOrDefaultAsync(f => f.FileId == fileId, ct);
    }

    /// <summary>
    /// Associates files with a message by setting their MessageId.
    /// </summary>
    public async Task AttachFilesToMessageAsync(
        IEnumerable<string> fileIds,
        string messageId,
        CancellationToken ct)
    {
        var files = await _db.ChatFiles
            .Where(f => fileIds.Contains(f.FileId) && f.MessageId == null)
            .ToListAsync(ct);

        foreach (var file in files)
        {
            file.MessageId = messageId;
        }

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Gets all files attached to a specific message.
    /// </summary>
    public async Task<List<ChatFileEntity>> GetFilesForMessageAsync(string messageId, CancellationToken ct)
    {
        return await _db.ChatFiles
            .Where(f => f.MessageId == messageId)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Reads file bytes from disk for vision requests.
    /// </summary>
    public async Task<byte[]> ReadFileBytesAsync(ChatFileEntity file, CancellationToken ct)
    {
        var absolutePath = Path.Combine(_options.Value.DataDirectory, file.StoragePath);
        return await File.ReadAllBytesAsync(absolutePath, ct);
    }

    /// <summary>
    /// Returns total bytes used by all files in a session.
    /// </summary>
    public async Task<long> GetSessionTotalBytesAsync(string sessionId, CancellationToken ct)
    {
        // This sums every file in the session, attached or not, so orphans count toward
        // MaxSessionBytes until cleanup removes them.
        return await _db.ChatFiles
            .Where(f => f.SessionId == sessionId)
            .SumAsync(f => f.SizeBytes, ct);
    }

    /// <summary>
    /// Deletes files uploaded more than 1 hour ago that were never attached to a message.
    /// </summary>
    public async Task CleanOrphanedFilesAsync(CancellationToken ct)
    {
        var cutoff = DateTimeOffset.UtcNow.AddHours(-1);

        var orphans = await _db.ChatFiles
            .Where(f => f.MessageId == null)
            .ToListAsync(ct);

        // Filter in memory because DateTimeOffset comparison in EF Core SQLite
        // may not translate correctly with all DateTimeOffset operations
        var expired = orphans.Where(f => f.UploadedAt < cutoff).ToList();

        if (expired.Count == 0) return;

        // A file that cannot be deleted is ignored, and its row is still removed below, so it is
        // not retried on the next run.
        foreach (var file in expired)
        {
            var absolutePath = Path.Combine(_options.Value.DataDirectory, file.StoragePath);
            try
            {
                if (File.Exists(absolutePath))
                {
                    File.Delete(absolutePath);
                }
            }
            catch
            {
                // Best effort cleanup
            }
        }

        _db.ChatFiles.RemoveRange(expired);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Cleaned {Count} orphaned file upload(s)", expired.Count);
    }

    /// <summary>
    /// Deletes all files in a session directory and removes DB records.
    /// </summary>
    public async Task DeleteSessionFilesAsync(string sessionId, CancellationToken ct)
    {
        var codeChatFiles = await _db.ChatFiles
            .Where(f => f.SessionId == sessionId)
            .ToListAsync(ct);

        // Rows are removed before the directory. If the delete below fails, files may stay on disk
        // with no rows pointing at them, and nothing in this class lists them again.
        _db.ChatFiles.RemoveRange(codeChatFiles);
        await _db.SaveChangesAsync(ct);

        // Delete the session upload directory
        var sessionDir = Path.Combine(_options.Value.DataDirectory, "uploads", sessionId);
        if (Directory.Exists(sessionDir))
        {
            try
            {
                Directory.Delete(sessionDir, recursive: true);
            }
            catch
            {
                // Best effort cleanup
            }
        }
    }

    private static string SanitizeFileName(string fileName)
    {
        // Remove path components
        var name = Path.GetFileName(fileName);
        // Replace invalid filename characters
        var invalidChars = Path.GetInvalidFileNameChars();
        foreach (var c in invalidChars)
        {
            name = name.Replace(c, '_');
        }

        // If the name is empty or blank after stripping the path, for example "dir/" which gives
        // "", the name "file" is used, so the stored path always ends in a file name.
        return string.IsNullOrWhiteSpace(name) ? "file" : name;
    }
}
