/*
 * Creates the add-on's ten tables in PostgreSQL on Up and drops the same ten on Down. Record keys
 * are uuid columns that the application fills with Guid.NewGuid, except GlobalSettings, whose
 * integer key the database generates. Tables are linked only through plain uuid columns such as
 * ApiConfigId, with no foreign keys or indexes, so the order of creating and dropping does not
 * matter and removing a row removes nothing else. Nullability follows the entity types:
 * non-nullable strings become NOT NULL text and nullable ones allow NULL.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Obnonia.ApiConnector.Optimizely.Core.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Connections; IsDeleted marks a soft delete, so deleted rows stay here and reads
            // filter on it.
            migrationBuilder.CreateTable(
                name: "ApiConfigs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Url = table.Column<string>(type: "text", nullable: true),
                    ApiType = table.Column<string>(type: "text", nullable: false),
                    SchemaData = table.Column<string>(type: "text", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // The uuid key has no database default, so every insert must supply it, as
                    // FindOrAddAsync and the header and endpoint code do.
                    table.PrimaryKey("PK_ApiConfigs", x => x.Id);
                });

            // One row per save or delete of a record; Date is timestamp without time zone,
            // matching the type set in OnModelCreating, so the local DateTime.Now values from
            // AddAudit are stored without conversion.
            migrationBuilder.CreateTable(
                name: "Audits",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ActionedBy = table.Column<string>(type: "text", nullable: true),
                    RecordType = table.Column<string>(type: "text", nullable: false),
                    OperationType = table.Column<string>(type: "text", nullable: false),
                    RecordId = table.Column<Guid>(type: "uuid", nullable: false),
                    ApiType = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // Audit rows are keyed by their own Guid, so one record can have many rows,
                    // tied to it only through RecordId.
                    table.PrimaryKey("PK_Audits", x => x.Id);
                });

            // The single settings row; UserAgent and TimeoutSeconds may be NULL, and a null falls
            // back to the default User-Agent or to the HttpClient's own timeout in the outbound
            // call.
            migrationBuilder.CreateTable(
                name: "GlobalSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    UserAgent = table.Column<string>(type: "text", nullable: true),
                    TimeoutSeconds = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    // The integer key is an identity generated by default: PostgreSQL supplies a
                    // value when an insert leaves it out, which suits a key that is a shadow
                    // property the settings model never sets.
                    table.PrimaryKey("PK_GlobalSettings", x => x.Id);
                });

            // Headers sent with every call of a connection; each save of the connection deletes
            // and re-adds them, so their ids change on every save.
            migrationBuilder.CreateTable(
                name: "Headers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ApiConfigId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // Nothing here makes Name unique per ApiConfigId; names stay distinct because
                    // the service writes them from dictionary keys.
                    table.PrimaryKey("PK_Headers", x => x.Id);
                });

            // Values of one request, tied to a schema mapping rather than to the request config
            // itself; ParameterLocation "path", "query" or "header" decides where the outbound
            // call puts Value, and OrderId sets their order.
            migrationBuilder.CreateTable(
                name: "Properties",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    RequestConfigRequestSchemaMappingId = table.Column<Guid>(type: "uuid", nullable: false),
                    Placeholder = table.Column<string>(type: "text", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: true),
                    ParameterLocation = table.Column<string>(type: "text", nullable: true),
                    Type = table.Column<string>(type: "text", nullable: true),
                    TestValue = table.Column<string>(type: "text", nullable: true),
                    IsNilIncludedByDefault = table.Column<bool>(type: "boolean", nullable: false),
                    IsIncluded = table.Column<bool>(type: "boolean", nullable: false),
                    IsCollection = table.Column<bool>(type: "boolean", nullable: false),
                    IsNullable = table.Column<bool>(type: "boolean", nullable: false),
                    OrderId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Properties", x => x.Id);
                });

            // Joins a request config to a schema; RequestSchemaId may be NULL, so a mapping can
            // exist without a schema while still owning properties and transforms.
            migrationBuilder.CreateTable(
                name: "RequestConfigRequestSchemaMappings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    RequestConfigId = table.Column<Guid>(type: "uuid", nullable: false),
                    RequestSchemaId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RequestConfigRequestSchemaMappings", x => x.Id);
                });

            // Requests to one endpoint of a connection; RestEndpointId may be NULL, so a request
            // need not point at an endpoint found in the schema.
            migrationBuilder.CreateTable(
                name: "RequestConfigs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ApiConfigId = table.Column<Guid>(type: "uuid", nullable: false),
                    RestEndpointId = table.Column<Guid>(type: "uuid", nullable: true),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Method = table.Column<string>(type: "text", nullable: false),
                    Path = table.Column<string>(type: "text", nullable: false),
                    PlaceholderBody = table.Column<string>(type: "text", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RequestConfigs", x => x.Id);
                });

            // Schemas are stored apart from connections and requests and reached only through the
            // mapping table.
            migrationBuilder.CreateTable(
                name: "RequestSchemas",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Content = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RequestSchemas", x => x.Id);
                });

            // Operations found in a connection's schema; updating a connection keeps the rows
            // whose Path and Method still occur, and with them their ids.
            migrationBuilder.CreateTable(
                name: "RestEndpoints",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ApiConfigId = table.Column<Guid>(type: "uuid", nullable: false),
                    Path = table.Column<string>(type: "text", nullable: false),
                    Method = table.Column<string>(type: "text", nullable: false),
                    Summary = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RestEndpoints", x => x.Id);
                });

            // Pairs a TransformerId with a NodePath under one schema mapping, the same way
            // properties are attached.
            migrationBuilder.CreateTable(
                name: "Transforms",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    RequestConfigRequestSchemaMappingId = table.Column<Guid>(type: "uuid", nullable: false),
                    TransformerId = table.Column<string>(type: "text", nullable: false),
                    NodePath = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Transforms", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the tables in the order Up creates them, which works only because no
            // foreign key ties one table to another; all stored data is lost.
            migrationBuilder.DropTable(
                name: "ApiConfigs");

            migrationBuilder.DropTable(
                name: "Audits");

            migrationBuilder.DropTable(
                name: "GlobalSettings");

            migrationBuilder.DropTable(
                name: "Headers");

            migrationBuilder.DropTable(
                name: "Properties");

            migrationBuilder.DropTable(
                name: "RequestConfigRequestSchemaMappings");

            migrationBuilder.DropTable(
                name: "RequestConfigs");

            migrationBuilder.DropTable(
                name: "RequestSchemas");

            migrationBuilder.DropTable(
                name: "RestEndpoints");

            migrationBuilder.DropTable(
                name: "Transforms");
        }
    }
}
