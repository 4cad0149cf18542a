/*
 * Migration for the cloud context that hands both directions to the shared schema helper, which
 * creates or drops the session, refresh credential and security audit tables.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Evvitra.Data.Context.Migrations;

/// <summary>Tablas de sesiones en línea, credenciales refresh y evidencia de seguridad.</summary>
[DbContext(typeof(EvvitraCloudDbContext))]
[Migration("20261210120000_AddSessionsAndSecurityAudit")]
public class AddSessionsAndSecurityAudit : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder) => EvvitraSchema.CreateSessionsAndAudit(migrationBuilder);

    protected override void Down(MigrationBuilder migrationBuilder) => EvvitraSchema.DropSessionsAndAudit(migrationBuilder);
}
