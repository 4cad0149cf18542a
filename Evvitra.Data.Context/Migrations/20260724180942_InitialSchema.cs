/*
 * Entity Framework Core migration for the initial database: applying it builds the schema through
 * a shared helper, and reverting it drops sixteen tables in the "tenants" schema one at a time.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Evvitra.Data.Context.Migrations;

/// <inheritdoc />
[DbContext(typeof(EvvitraCloudDbContext))]
[Migration("20260724180942_InitialSchema")]
public partial class InitialSchema : Migration
{
    /// <summary>
    /// Creation is handed to EvvitraSchema.CreateInitialSchema, so each table that method creates
    /// needs a matching DropTable in Down for a rollback to leave nothing behind.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => EvvitraSchema.CreateInitialSchema(migrationBuilder);

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Drops run in the listed order; with foreign keys, a referenced table must be dropped
        // after every table that refers to it, so reordering these calls can make the rollback
        // fail.
        migrationBuilder.DropTable(name: "audit_logs", schema: "tenants");

        migrationBuilder.DropTable(name: "cash_movements", schema: "tenants");

        migrationBuilder.DropTable(name: "inventory_movements", schema: "tenants");

        migrationBuilder.DropTable(name: "platform_users", schema: "tenants");

        migrationBuilder.DropTable(name: "sale_details", schema: "tenants");

        migrationBuilder.DropTable(name: "sale_payments", schema: "tenants");

        migrationBuilder.DropTable(name: "sync_logs", schema: "tenants");

        migrationBuilder.DropTable(name: "inventories", schema: "tenants");

        migrationBuilder.DropTable(name: "sales", schema: "tenants");

        migrationBuilder.DropTable(name: "products", schema: "tenants");

        migrationBuilder.DropTable(name: "cash_sessions", schema: "tenants");

        migrationBuilder.DropTable(name: "customers", schema: "tenants");

        migrationBuilder.DropTable(name: "categories", schema: "tenants");

        migrationBuilder.DropTable(name: "users", schema: "tenants");

        migrationBuilder.DropTable(name: "branches", schema: "tenants");

        migrationBuilder.DropTable(name: "subscribers", schema: "tenants");
    }
}
