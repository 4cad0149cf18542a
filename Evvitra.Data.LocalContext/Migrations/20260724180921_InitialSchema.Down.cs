/*
 * Reverts the initial schema by dropping sixteen tables, all in the "tenants" schema, with one
 * DropTable call each. The calls run in a fixed sequence that starts with log and detail tables
 * such as AuditLogs and SaleDetails and ends with Subscribers.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Evvitra.Data.LocalContext;

namespace Evvitra.Data.LocalContext.Migrations
{
    public partial class InitialSchema : Migration
    {
        /// <summary>
        /// Entity Framework Core calls Down when the database is migrated back past InitialSchema.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("AuditLogs", "tenants");

            migrationBuilder.DropTable("CashMovements", "tenants");

            migrationBuilder.DropTable("InventoryMovements", "tenants");

            migrationBuilder.DropTable("PlatformUsers", "tenants");

            migrationBuilder.DropTable("SaleDetails", "tenants");

            migrationBuilder.DropTable("SalePayments", "tenants");

            migrationBuilder.DropTable("SyncLogs", "tenants");

            migrationBuilder.DropTable("Inventories", "tenants");

            migrationBuilder.DropTable("Sales", "tenants");

            migrationBuilder.DropTable("Products", "tenants");

            migrationBuilder.DropTable("CashSessions", "tenants");

            migrationBuilder.DropTable("Customers", "tenants");

            migrationBuilder.DropTable("Categories", "tenants");

            migrationBuilder.DropTable("Users", "tenants");

            migrationBuilder.DropTable("Branches", "tenants");

            // Subscribers is the final drop, after the fifteen other tables this method removes.
            migrationBuilder.DropTable("Subscribers", "tenants");
        }
    }
}
