using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace NorvaNo.GatewayServer.Persistence;

/// <summary>
/// The remote operator's ASP.NET Identity store. It has its own SQLite file (identity.db beside
/// the gateway database), created on first start, because the gateway migrations hold no
/// Identity tables.
/// </summary>
public sealed class GatewayIdentityDbContext(DbContextOptions<GatewayIdentityDbContext> options)
    : IdentityDbContext<IdentityUser>(options);
