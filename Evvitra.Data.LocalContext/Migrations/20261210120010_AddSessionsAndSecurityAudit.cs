/*
 * Migration for the local SQLite context. It runs the same shared schema steps as the cloud
 * migration, so the local database gets the same session, refresh credential and audit tables.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Evvitra.Data.Context.Migrations;

namespace Evvitra.Data.LocalContext.Migrations;

/// <summary>Tablas de sesiones en línea, credenciales refresh y evidencia de seguridad.</summary>
[DbContext(typeof(EvvitraLocalDbContext))]
[Migration("20261210120010_AddSessionsAndSecurityAudit")]
public class AddSessionsAndSecurityAudit : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder) => EvvitraSchema.CreateSessionsAndAudit(migrationBuilder);

    protected override void Down(MigrationBuilder migrationBuilder) => EvvitraSchema.DropSessionsAndAudit(migrationBuilder);
}
