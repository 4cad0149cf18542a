/*
 * Builds migration operations from compact column strings so one definition serves both PostgreSQL
 * and SQLite. Each public method adds tables in dependency order, with principal tables before the
 * tables whose foreign keys point at them. Table adds the Id key, the timestamp and SubscriberId
 * columns and the foreign keys, and Column sets types and decimal precision. Name converts
 * identifiers to snake_case only when the active provider starts with Npgsql; a null provider
 * leaves them unchanged.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace Evvitra.Data.Context.Migrations;

/// <summary>
/// Tablas de las migraciones, comunes a PostgreSQL (nube, nombres snake_case) y SQLite (local).
/// Columnas "Nombre:tipo" ('?' = admite nulos); llaves "Columna&gt;Tabla" ('!' = borrado en cascada).
/// Las tablas base llevan Id, CreatedAt y UpdatedAt; las de tenant además SubscriberId.
/// </summary>
public static partial class EvvitraSchema
{
    private const string Schema = "tenants";

    public static void CreateInitialSchema(MigrationBuilder builder)
    {
        // Ensures the schema before any table is added to it; the later methods assume this has
        // run.
        builder.EnsureSchema(Schema);
        // Subscribers comes first because each tenant table created after it gets a cascading
        // SubscriberId foreign key to it.
        Table(builder, "Subscribers", false, "Code:string Name:string TaxId:string Email:string Phone:string Plan:int IsApproved:bool IsActive:bool SubscribedAt:DateTime ExpiresAt:DateTime?");
        Table(builder, "PlatformUsers", false, "Username:string PasswordHash:string FullName:string Email:string Role:string IsActive:bool LastLoginAt:DateTime?");
        Table(builder, "AuditLogs", false, "SubscriberId:int? Action:string Details:string?");
        Table(builder, "Branches", true, "Code:string Name:string Address:string Phone:string IsActive:bool");
        Table(builder, "Users", true, "Username:string Email:string PasswordHash:string FirstName:string LastName:string BranchId:int? Role:int IsActive:bool", "BranchId>Branches");
        Table(builder, "Categories", true, "Name:string Description:string? ParentCategoryId:int? IsActive:bool", "ParentCategoryId>Categories");
        Table(builder, "Customers", true, "Code:string TaxId:string? Name:string Email:string? Phone:string? Address:string? CreditLimit:decimal CurrentBalance:decimal IsActive:bool");
        Table(builder, "Products", true, "Code:string Barcode:string? Name:string Description:string? CategoryId:int UnitPrice:decimal Cost:decimal TaxRate:decimal MinStock:int MaxStock:int IsActive:bool RequiresSerial:bool IsInventoriable:bool ImageUrl:string?", "CategoryId>Categories");
        // A '!' marks keys whose delete cascades, so removing a branch removes its cash sessions.
        // Keys without it, such as Sales.CustomerId, use NoAction.
        Table(builder, "CashSessions", true, "SessionNumber:string BranchId:int UserId:int OpenedAt:DateTime ClosedAt:DateTime? InitialCash:decimal ExpectedCash:decimal ActualCash:decimal? Status:int Notes:string?", "BranchId>Branches!", "UserId>Users!");
        Table(builder, "Inventories", true, "ProductId:int BranchId:int CurrentStock:int ReservedStock:int LastRestockDate:DateTime?", "ProductId>Products!", "BranchId>Branches!");
        Table(builder, "Sales", true, "SaleNumber:string BranchId:int UserId:int CustomerId:int? CashSessionId:int? SaleDate:DateTime SubTotal:decimal TaxAmount:decimal DiscountAmount:decimal Total:decimal PaymentMethod:int Status:int Notes:string? CancellationReason:string? IsSynced:bool SyncedAt:DateTime? SyncVersion:int", "BranchId>Branches!", "UserId>Users!", "CustomerId>Customers", "CashSessionId>CashSessions");
        Table(builder, "CashMovements", true, "CashSessionId:int Amount:decimal Reason:string?", "CashSessionId>CashSessions!");
        Table(builder, "InventoryMovements", true, "InventoryId:int MovementType:int Quantity:int Reason:string? ReferenceId:string? UserId:int StockBefore:int StockAfter:int", "InventoryId>Inventories!", "UserId>Users!");
        Table(builder, "SaleDetails", true, "SaleId:int ProductId:int Quantity:int UnitPrice:decimal TaxRate:decimal DiscountPercent:decimal Total:decimal SerialNumber:string? BypassInventory:bool", "SaleId>Sales!", "ProductId>Products!");
        Table(builder, "SalePayments", true, "SaleId:int PaymentMethod:int Amount:decimal Reference:string? ReceivedAt:DateTime", "SaleId>Sales!");
        Table(builder, "SyncLogs", true, "EntityType:string Direction:string RecordCount:int Success:bool ErrorMessage:string?");
    }

    public static void CreateDeviceIdentity(MigrationBuilder builder)
    {
        // Devices comes before DeviceCredentials because the DeviceRecordId key points at it. The
        // unique indexes are added only once all three tables exist.
        Table(builder, "Devices", true, "DeviceId:Guid BranchId:int Name:string IsActive:bool RegisteredByUserId:int RevokedAtUtc:DateTime? RevocationReason:string? RevokedByUserId:int?", "BranchId>Branches!");
        Table(builder, "DeviceEnrollments", true, "EnrollmentId:Guid BranchId:int RequestedByUserId:int DeviceName:string SecretHash:string ExpiresAtUtc:DateTime ConsumedAtUtc:DateTime? ConsumedByDeviceRecordId:int?", "BranchId>Branches!", "RequestedByUserId>Users!");
        Table(builder, "DeviceCredentials", true, "CredentialId:Guid DeviceRecordId:int SecretHash:string ExpiresAtUtc:DateTime ConsumedAtUtc:DateTime? RevokedAtUtc:DateTime? ReplacedByCredentialId:int?", "DeviceRecordId>Devices!");
        UniqueIndex(builder, "Devices", "DeviceId");
        UniqueIndex(builder, "DeviceEnrollments", "EnrollmentId");
        UniqueIndex(builder, "DeviceCredentials", "CredentialId");
    }

    public static void CreateSessionsAndAudit(MigrationBuilder builder)
    {
        // A null tenant flag gives SecurityAuditEvents a long Id and no CreatedAt, UpdatedAt or
        // automatic SubscriberId. Its SubscriberId, BranchId and DeviceId come from the column
        // list and have no foreign keys.
        Table(builder, "SecurityAuditEvents", null, "OccurredAtUtc:DateTime EventType:string Outcome:string ActorKind:string ActorId:string? SubscriberId:int? BranchId:int? DeviceId:Guid? TargetType:string? TargetId:string? Reason:string? Metadata:string? CorrelationId:string IpAddress:string? UserAgent:string?");
        Table(builder, "AuthenticationSessions", true, "SessionId:Guid UserId:int ExpiresAtUtc:DateTime RevokedAtUtc:DateTime? RevocationReason:string?", "UserId>Users!");
        Table(builder, "RefreshCredentials", true, "CredentialId:Guid AuthenticationSessionId:int SecretHash:string ExpiresAtUtc:DateTime ConsumedAtUtc:DateTime? ReplacedByCredentialId:int?", "AuthenticationSessionId>AuthenticationSessions!");
        UniqueIndex(builder, "AuthenticationSessions", "SessionId");
        UniqueIndex(builder, "RefreshCredentials", "CredentialId");
    }

    public static void DropSessionsAndAudit(MigrationBuilder builder)
    {
        // Drops in reverse dependency order: RefreshCredentials references AuthenticationSessions,
        // so it goes first. The unique indexes are removed along with their tables.
        builder.DropTable(Name(builder, "RefreshCredentials"), Schema);
        builder.DropTable(Name(builder, "AuthenticationSessions"), Schema);
        builder.DropTable(Name(builder, "SecurityAuditEvents"), Schema);
    }

    /// <param name="tenant">true: tabla de tenant; false: tabla base; null: llave long sin columnas base.</param>
    private static void Table(MigrationBuilder builder, string name, bool? tenant, string columns, params string[] foreignKeys)
    {
        // The converted table name is used for the operation and reused in the PK_ and FK_ names,
        // e.g. PK_refresh_credentials on PostgreSQL.
        var table = Name(builder, name);
        var operation = new CreateTableOperation { Name = table, Schema = Schema };
        var id = Column(builder, table, "Id", tenant is null ? typeof(long) : typeof(int), false);
        // Both provider annotations are attached so the one operation yields an identity column on
        // PostgreSQL and an autoincrement key on SQLite.
        id.AddAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);
        id.AddAnnotation("Sqlite:Autoincrement", true);
        operation.Columns.Add(id);
        // For tenant true the list becomes "SubscriberId:int CreatedAt:DateTime
        // UpdatedAt:DateTime? " followed by the given columns. For false, only the two timestamps
        // are prepended.
        var definitions = tenant is null ? columns : "CreatedAt:DateTime UpdatedAt:DateTime? " + columns;
        if (tenant == true)
        {
            definitions = "SubscriberId:int " + definitions;
            // The SubscriberId key goes first and cascades, so deleting a subscriber removes the
            // rows in this table that reference it.
            foreignKeys = ["SubscriberId>Subscribers!", .. foreignKeys];
        }

        // RemoveEmptyEntries tolerates double spaces, but each entry must still contain a ':' or
        // reading parts[1] throws.
        foreach (var definition in definitions.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = definition.Split(':');
            // A trailing '?' makes the column nullable and is stripped before the type lookup, so
            // "DateTime?" gives a nullable DateTime column.
            var nullable = parts[1].EndsWith('?');
            // Only int, bool, decimal, DateTime and Guid are recognized; "string" and any other
            // name fall through to string.
            var type = parts[1].TrimEnd('?') switch
            {
                "int" => typeof(int),
                "bool" => typeof(bool),
                "decimal" => typeof(decimal),
                "DateTime" => typeof(DateTime),
                "Guid" => typeof(Guid),
                _ => typeof(string),
            };
            operation.Columns.Add(Column(builder, table, parts[0], type, nullable));
        }

        operation.PrimaryKey = new AddPrimaryKeyOperation
        {
            Name = "PK_" + table, Table = table, Schema = Schema, Columns = [Name(builder, "Id")],
        };
        foreach (var foreignKey in foreignKeys)
        {
            // "BranchId>Branches!" becomes column BranchId, principal table Branches and, because
            // of the '!', ReferentialAction.Cascade. Without the '!' the action is NoAction.
            var parts = foreignKey.TrimEnd('!').Split('>');
            operation.ForeignKeys.Add(new AddForeignKeyOperation
            {
                Name = $"FK_{table}_{Name(builder, parts[0])}",
                Table = table,
                Schema = Schema,
                Columns = [Name(builder, parts[0])],
                PrincipalTable = Name(builder, parts[1]),
                PrincipalSchema = Schema,
                PrincipalColumns = [Name(builder, "Id")],
                OnDelete = foreignKey.EndsWith('!') ? ReferentialAction.Cascade : ReferentialAction.NoAction,
            });
        }

        builder.Operations.Add(operation);
    }

    /// <summary>
    /// Decimal columns get precision 18 and scale 2, i.e. up to 16 digits before the point and 2
    /// after. Other types leave both null.
    /// </summary>
    private static AddColumnOperation Column(MigrationBuilder builder, string table, string name, Type type, bool nullable) => new()
    {
        Name = Name(builder, name),
        Table = table,
        Schema = Schema,
        ClrType = type,
        IsNullable = nullable,
        Precision = type == typeof(decimal) ? 18 : null,
        Scale = type == typeof(decimal) ? 2 : null,
    };

    /// <summary>
    /// Index names follow IX_table_column with both parts converted, e.g.
    /// IX_refresh_credentials_credential_id on PostgreSQL or IX_RefreshCredentials_CredentialId on
    /// SQLite.
    /// </summary>
    private static void UniqueIndex(MigrationBuilder builder, string table, string column) =>
        builder.CreateIndex($"IX_{Name(builder, table)}_{Name(builder, column)}", Name(builder, table), Name(builder, column), Schema, unique: true);

    /// <summary>En PostgreSQL la convención snake_case del contexto nombra tablas y columnas.</summary>
    private static string Name(MigrationBuilder builder, string name) =>
        builder.ActiveProvider?.StartsWith("Npgsql", StringComparison.Ordinal) == true
            ? SnakeCaseBoundary().Replace(name, "_$1").ToLowerInvariant()
            : name;

    /// <summary>
    /// Matches an uppercase letter preceded by a lowercase letter or digit, so
    /// "AuthenticationSessionId" becomes "authentication_session_id" after lowercasing. A leading
    /// capital gets no underscore.
    /// </summary>
    [GeneratedRegex("(?<=[a-z0-9])([A-Z])")]
    private static partial Regex SnakeCaseBoundary();
}
