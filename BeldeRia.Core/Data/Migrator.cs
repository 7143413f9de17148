/*
 * Brings an existing SQLite database up to the current schema by running numbered SQL batches
 * newer than the version stored in the Settings row keyed SchemaVersion. Apply reads that row and
 * opens the context's own connection. For each pending batch it splits the script into statements,
 * skips any ADD COLUMN whose column already exists, runs the rest and writes the batch number
 * back, all in one transaction per batch. The other statements stay rerunnable through their IF
 * NOT EXISTS and NOT LIKE guards. ReadVersion reads the stored version from a raw open connection
 * without a context.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using BeldeRia.Core.Entities;

namespace BeldeRia.Core.Data;

/// <summary>
/// مرحّل خفيف فوق <c>EnsureCreated</c>: يطبّق سكربتات تدرّجية ويسجّل آخر مقطع
/// مطبَّق في Settings.SchemaVersion. كل مقطع في معاملة مستقلة، وإضافة عمود
/// موجود أصلاً تُتخطّى.
/// </summary>
internal static class Migrator
{
    /// <summary>
    /// Batches run in ascending Version order. Statements are split on every semicolon, so no SQL
    /// here may hold a semicolon inside a string literal. Each batch must also stay safe to rerun,
    /// because a failed batch rolls back and runs again in full on the next Apply.
    /// </summary>
    static readonly (int Version, string Sql)[] Steps =
    {
        (2, """
CREATE TABLE IF NOT EXISTS "TaxDocs" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_TaxDocs" PRIMARY KEY AUTOINCREMENT,
    "InvoiceId" INTEGER NOT NULL, "Kind" TEXT NOT NULL, "RefDocId" INTEGER NULL, "Country" TEXT NOT NULL, "DocType" TEXT NOT NULL,
    "Series" TEXT NOT NULL, "Seq" INTEGER NOT NULL, "Number" TEXT NOT NULL, "Icv" INTEGER NOT NULL, "IssuedAt" TEXT NOT NULL,
    "Status" TEXT NOT NULL, "Uuid" TEXT NULL, "Hash" TEXT NULL, "PrevHash" TEXT NULL, "Qr" TEXT NULL, "Payload" TEXT NULL,
    "Response" TEXT NULL, "Error" TEXT NULL, "Attempts" INTEGER NOT NULL, "SubmissionId" TEXT NULL, "CreatedAt" TEXT NOT NULL,
    "SentAt" TEXT NULL, "AcceptedAt" TEXT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_TaxDocs_Number" ON "TaxDocs" ("Number");
CREATE INDEX IF NOT EXISTS "IX_TaxDocs_InvoiceId" ON "TaxDocs" ("InvoiceId");
CREATE INDEX IF NOT EXISTS "IX_TaxDocs_Status" ON "TaxDocs" ("Status");
ALTER TABLE "Invoices" ADD COLUMN "CustomerTaxId" TEXT NULL;
ALTER TABLE "Invoices" ADD COLUMN "SendTax" INTEGER NOT NULL DEFAULT 0;
ALTER TABLE "Invoices" ADD COLUMN "TaxNumber" TEXT NULL;
ALTER TABLE "Customers" ADD COLUMN "TaxId" TEXT NULL;
ALTER TABLE "Customers" ADD COLUMN "AddrBuilding" TEXT NULL;
ALTER TABLE "Customers" ADD COLUMN "AddrDistrict" TEXT NULL;
ALTER TABLE "Customers" ADD COLUMN "AddrCity" TEXT NULL;
ALTER TABLE "Customers" ADD COLUMN "AddrPostal" TEXT NULL;
"""),
        (3, """
CREATE TABLE IF NOT EXISTS "Suppliers" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Suppliers" PRIMARY KEY AUTOINCREMENT,
    "Name" TEXT NOT NULL, "Phone" TEXT NULL, "Address" TEXT NULL, "Notes" TEXT NULL,
    "IsActive" INTEGER NOT NULL DEFAULT 1, "CreatedAt" TEXT NOT NULL);
ALTER TABLE "Items" ADD COLUMN "SupplierId" INTEGER NULL;
CREATE INDEX IF NOT EXISTS "IX_Items_SupplierId" ON "Items" ("SupplierId");
"""),
        (4, """
CREATE TABLE IF NOT EXISTS "Accounts" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Accounts" PRIMARY KEY AUTOINCREMENT,
    "Name" TEXT NOT NULL, "Type" INTEGER NOT NULL, "Number" TEXT NULL, "OpeningBalance" TEXT NOT NULL DEFAULT '0',
    "IsActive" INTEGER NOT NULL DEFAULT 1, "SortOrder" INTEGER NOT NULL DEFAULT 0, "Notes" TEXT NULL, "CreatedAt" TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS "AccountMoves" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_AccountMoves" PRIMARY KEY AUTOINCREMENT,
    "AccountId" INTEGER NOT NULL, "CreatedAt" TEXT NOT NULL, "Amount" TEXT NOT NULL, "Kind" TEXT NOT NULL,
    "RefType" TEXT NULL, "RefId" INTEGER NULL, "TransferId" INTEGER NULL, "Notes" TEXT NULL, "UserName" TEXT NOT NULL DEFAULT '',
    CONSTRAINT "FK_AccountMoves_Accounts_AccountId" FOREIGN KEY ("AccountId") REFERENCES "Accounts" ("Id") ON DELETE RESTRICT);
CREATE INDEX IF NOT EXISTS "IX_AccountMoves_AccountId_CreatedAt" ON "AccountMoves" ("AccountId", "CreatedAt");
CREATE INDEX IF NOT EXISTS "IX_AccountMoves_RefType_RefId" ON "AccountMoves" ("RefType", "RefId");
ALTER TABLE "Items" ADD COLUMN "Brand" TEXT NULL;
ALTER TABLE "Invoices" ADD COLUMN "IdImage" TEXT NULL;
ALTER TABLE "Expenses" ADD COLUMN "AccountId" INTEGER NULL;
ALTER TABLE "CustomerPayments" ADD COLUMN "AccountId" INTEGER NULL;
UPDATE "Roles" SET "Permissions" = "Permissions" || ',accounts.view' WHERE ("Permissions" LIKE '%expenses.manage%' OR "Permissions" LIKE '%reports.financial%') AND "Permissions" NOT LIKE '%accounts.view%';
UPDATE "Roles" SET "Permissions" = "Permissions" || ',accounts.manage' WHERE ("Permissions" LIKE '%reports.financial%' AND "Permissions" LIKE '%expenses.manage%') AND "Permissions" NOT LIKE '%accounts.manage%';
"""),
        (5, """
CREATE TABLE IF NOT EXISTS "SupplierMoves" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_SupplierMoves" PRIMARY KEY AUTOINCREMENT,
    "SupplierId" INTEGER NOT NULL, "CreatedAt" TEXT NOT NULL, "Kind" TEXT NOT NULL, "KaratId" INTEGER NULL,
    "Weight" TEXT NOT NULL DEFAULT '0', "Gold21" TEXT NOT NULL DEFAULT '0', "Money" TEXT NOT NULL DEFAULT '0',
    "AccountId" INTEGER NULL, "RefType" TEXT NULL, "RefId" INTEGER NULL, "Notes" TEXT NULL, "UserName" TEXT NOT NULL DEFAULT '',
    CONSTRAINT "FK_SupplierMoves_Suppliers" FOREIGN KEY ("SupplierId") REFERENCES "Suppliers" ("Id") ON DELETE RESTRICT);
CREATE INDEX IF NOT EXISTS "IX_SupplierMoves_SupplierId_CreatedAt" ON "SupplierMoves" ("SupplierId", "CreatedAt");
CREATE INDEX IF NOT EXISTS "IX_SupplierMoves_RefType_RefId" ON "SupplierMoves" ("RefType", "RefId");
CREATE TABLE IF NOT EXISTS "CustomerDeposits" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_CustomerDeposits" PRIMARY KEY AUTOINCREMENT,
    "Number" TEXT NOT NULL, "CustomerId" INTEGER NULL, "CustomerName" TEXT NOT NULL, "CustomerPhone" TEXT NULL,
    "Kind" INTEGER NOT NULL DEFAULT 0, "KaratId" INTEGER NOT NULL, "Weight" TEXT NOT NULL DEFAULT '0', "Pieces" INTEGER NOT NULL DEFAULT 1,
    "Description" TEXT NOT NULL DEFAULT '', "ReceivedAt" TEXT NOT NULL, "DueDate" TEXT NULL, "Fee" TEXT NOT NULL DEFAULT '0',
    "Status" INTEGER NOT NULL DEFAULT 0, "ReturnedAt" TEXT NULL, "ReturnedTo" TEXT NULL, "FeePaid" TEXT NOT NULL DEFAULT '0',
    "AccountId" INTEGER NULL, "Notes" TEXT NULL, "UserName" TEXT NOT NULL DEFAULT '');
CREATE UNIQUE INDEX IF NOT EXISTS "IX_CustomerDeposits_Number" ON "CustomerDeposits" ("Number");
CREATE INDEX IF NOT EXISTS "IX_CustomerDeposits_Status" ON "CustomerDeposits" ("Status");
ALTER TABLE "Karats" ADD COLUMN "MinWeight" TEXT NOT NULL DEFAULT '0';
ALTER TABLE "ProductCategories" ADD COLUMN "MinPieces" INTEGER NOT NULL DEFAULT 0;
UPDATE "Roles" SET "Permissions" = "Permissions" || ',suppliers.ledger' WHERE ("Permissions" LIKE '%inventory.manage%' OR "Permissions" LIKE '%reports.financial%') AND "Permissions" NOT LIKE '%suppliers.ledger%';
UPDATE "Roles" SET "Permissions" = "Permissions" || ',deposits.manage' WHERE ("Permissions" LIKE '%pos.sell%' OR "Permissions" LIKE '%pos.buy%') AND "Permissions" NOT LIKE '%deposits.manage%';
"""),
        (6, """
CREATE TABLE IF NOT EXISTS "ShiftCloses" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ShiftCloses" PRIMARY KEY AUTOINCREMENT,
    "Number" INTEGER NOT NULL, "OpenedAt" TEXT NOT NULL, "ClosedAt" TEXT NOT NULL, "UserName" TEXT NOT NULL DEFAULT '',
    "SummaryJson" TEXT NOT NULL DEFAULT '{}', "CashJson" TEXT NOT NULL DEFAULT '[]', "GoldJson" TEXT NOT NULL DEFAULT '[]',
    "CashDiff" TEXT NOT NULL DEFAULT '0', "Notes" TEXT NULL);
CREATE TABLE IF NOT EXISTS "GlAccounts" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_GlAccounts" PRIMARY KEY AUTOINCREMENT,
    "Code" TEXT NOT NULL, "Name" TEXT NOT NULL, "Type" INTEGER NOT NULL, "ParentId" INTEGER NULL,
    "IsActive" INTEGER NOT NULL DEFAULT 1, "IsSystem" INTEGER NOT NULL DEFAULT 0, "Notes" TEXT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_GlAccounts_Code" ON "GlAccounts" ("Code");
CREATE TABLE IF NOT EXISTS "JournalEntries" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_JournalEntries" PRIMARY KEY AUTOINCREMENT,
    "Number" INTEGER NOT NULL, "Date" TEXT NOT NULL, "Description" TEXT NOT NULL DEFAULT '', "Source" TEXT NOT NULL DEFAULT 'manual',
    "AutoKey" TEXT NULL, "CreatedAt" TEXT NOT NULL, "UserName" TEXT NOT NULL DEFAULT '');
CREATE INDEX IF NOT EXISTS "IX_JournalEntries_Date" ON "JournalEntries" ("Date");
CREATE INDEX IF NOT EXISTS "IX_JournalEntries_AutoKey" ON "JournalEntries" ("AutoKey");
CREATE TABLE IF NOT EXISTS "JournalLines" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_JournalLines" PRIMARY KEY AUTOINCREMENT,
    "EntryId" INTEGER NOT NULL, "GlAccountId" INTEGER NOT NULL, "Debit" TEXT NOT NULL DEFAULT '0', "Credit" TEXT NOT NULL DEFAULT '0', "Memo" TEXT NULL,
    CONSTRAINT "FK_JournalLines_JournalEntries_EntryId" FOREIGN KEY ("EntryId") REFERENCES "JournalEntries" ("Id") ON DELETE CASCADE,
    CONSTRAINT "FK_JournalLines_GlAccounts_GlAccountId" FOREIGN KEY ("GlAccountId") REFERENCES "GlAccounts" ("Id") ON DELETE RESTRICT);
CREATE INDEX IF NOT EXISTS "IX_JournalLines_EntryId" ON "JournalLines" ("EntryId");
CREATE INDEX IF NOT EXISTS "IX_JournalLines_GlAccountId" ON "JournalLines" ("GlAccountId");
UPDATE "Roles" SET "Permissions" = "Permissions" || ',shift.close' WHERE ("Permissions" LIKE '%accounts.view%' OR "Permissions" LIKE '%accounts.manage%') AND "Permissions" NOT LIKE '%shift.close%';
"""),
        (7, """
CREATE TABLE IF NOT EXISTS "Pawns" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Pawns" PRIMARY KEY AUTOINCREMENT,
    "Number" TEXT NOT NULL, "CustomerId" INTEGER NULL, "CustomerName" TEXT NOT NULL, "CustomerPhone" TEXT NULL, "CustomerIdNumber" TEXT NULL,
    "Kind" INTEGER NOT NULL DEFAULT 0, "KaratId" INTEGER NOT NULL, "Weight" TEXT NOT NULL DEFAULT '0', "Pieces" INTEGER NOT NULL DEFAULT 1,
    "Description" TEXT NOT NULL DEFAULT '', "CreatedAt" TEXT NOT NULL, "Amount" TEXT NOT NULL DEFAULT '0', "Fee" TEXT NOT NULL DEFAULT '0',
    "DueDate" TEXT NULL, "Status" INTEGER NOT NULL DEFAULT 0, "AccountId" INTEGER NULL, "ClosedAt" TEXT NULL,
    "RedeemTotal" TEXT NOT NULL DEFAULT '0', "RedeemAccountId" INTEGER NULL, "ClosedBy" TEXT NULL, "Notes" TEXT NULL, "UserName" TEXT NOT NULL DEFAULT '');
CREATE UNIQUE INDEX IF NOT EXISTS "IX_Pawns_Number" ON "Pawns" ("Number");
CREATE INDEX IF NOT EXISTS "IX_Pawns_Status" ON "Pawns" ("Status");
ALTER TABLE "Invoices" ADD COLUMN "PaidTamara" TEXT NOT NULL DEFAULT '0';
ALTER TABLE "Invoices" ADD COLUMN "PaidTabby" TEXT NOT NULL DEFAULT '0';
ALTER TABLE "Items" ADD COLUMN "Rfid" TEXT NULL;
CREATE INDEX IF NOT EXISTS "IX_Items_Rfid" ON "Items" ("Rfid");
UPDATE "Roles" SET "Permissions" = "Permissions" || ',pawns.manage' WHERE "Permissions" LIKE '%deposits.manage%' AND "Permissions" NOT LIKE '%pawns.manage%';
"""),
    };

    /// <summary>
    /// Matches only an ADD COLUMN at the very start of a trimmed statement and captures table and
    /// column, quoted or not. Because of \w+, names with other characters are not matched and so
    /// are never checked for existence.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex AddColumnRe = new(
        @"^ALTER\s+TABLE\s+""?(\w+)""?\s+ADD\s+COLUMN\s+""?(\w+)""?",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// An exception from any statement propagates out, leaving earlier batches committed and the
    /// stored version at the last one that succeeded. Example: a stored "4" runs batches 5, 6 and
    /// 7; if 6 fails, Settings keeps "5".
    /// </summary>
    public static void Apply(DahabDbContext db)
    {
        var row = db.Settings.Find("SchemaVersion");
        // A missing row is taken to mean a database just built from the full model, so it is
        // stamped 7 and no batch runs. This literal has to equal the highest Version in Steps, or
        // the next Apply runs the newer batches against tables that already exist.
        if (row == null)
        {
            // قاعدة حديثة (EnsureCreated) — النموذج كامل
            db.Settings.Add(new Setting { Key = "SchemaVersion", Value = "7" });
            db.SaveChanges();
            return;
        }

        // An unparsable value counts as 1, which makes every batch from 2 upward pending.
        int current = int.TryParse(row.Value, out var v) ? v : 1;
        // The cast requires the SQLite provider. An already open connection is reused, and one
        // opened here is left open.
        var conn = (SqliteConnection)db.Database.GetDbConnection();
        if (conn.State != ConnectionState.Open) conn.Open();

        // OrderBy buffers and sorts the filtered batches before the first iteration, so assigning
        // current inside the loop does not change which batches run.
        foreach (var step in Steps.Where(s => s.Version > current).OrderBy(s => s.Version))
        {
            // If a statement throws, the transaction is disposed uncommitted, which rolls back
            // every statement of this batch together with its version update.
            using var tx = conn.BeginTransaction();
            foreach (var stmt in Statements(step.Sql))
            {
                // Only ADD COLUMN needs this probe, because SQLite has no IF NOT EXISTS form for
                // it; every other statement carries its own guard.
                var add = AddColumn(stmt);
                if (add != null && ColumnExists(conn, tx, add.Value.Table, add.Value.Column))
                    continue; // العمود موجود مسبقاً
                Exec(conn, tx, stmt);
            }
            // The version is written in the same transaction, so the schema changes and the
            // recorded number commit or fail as one. The row is known to exist from the check
            // above.
            Exec(conn, tx, $"UPDATE \"Settings\" SET \"Value\" = '{step.Version}' WHERE \"Key\" = 'SchemaVersion'");
            tx.Commit();
            current = step.Version;
        }
        // The tracked Setting still holds the value read at the start. The version was written by
        // raw SQL, so reloading is what makes the context see it.
        db.Entry(row).Reload();
    }

    /// <summary>مقاطع سكربت المقطع، فارغة/مسافية محذوفة.</summary>
    private static IEnumerable<string> Statements(string sql) =>
        sql.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0);

    /// <summary>هدف إضافة عمود إن كان المقطع ALTER TABLE … ADD COLUMN.</summary>
    private static (string Table, string Column)? AddColumn(string sql)
    {
        // Returns null for any other statement, such as CREATE INDEX or UPDATE.
        var m = AddColumnRe.Match(sql);
        return m.Success ? (m.Groups[1].Value, m.Groups[2].Value) : null;
    }

    private static bool ColumnExists(
        SqliteConnection conn, SqliteTransaction tx, string table, string column)
    {
        using var cmd = conn.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command on a connection with a pending transaction
        // unless the command is enlisted in it; Exec does the same.
        cmd.Transaction = tx;
        // table مصفّى بـ AddColumnRe (\w+)؛ column معاملة $c آمنة
        cmd.CommandText = $"SELECT COUNT(*) FROM pragma_table_info('{table.Replace("'", "''")}') WHERE name = $c";
        cmd.Parameters.AddWithValue("$c", column);
        // COUNT(*) comes back as a 64-bit integer; any count above zero means the column exists.
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Runs one statement inside the batch transaction; an SQL error throws and ends the whole
    /// Apply.
    /// </summary>
    private static void Exec(SqliteConnection conn, SqliteTransaction tx, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>يقرأ SchemaVersion من اتصال مفتوح.</summary>
    public static int ReadVersion(SqliteConnection connection)
    {
        // The command is enlisted in no transaction, so the connection must have none pending.
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Value FROM Settings WHERE Key = 'SchemaVersion'";
        // A missing row makes ExecuteScalar return null, and a non-text value fails the as-cast;
        // both give 1. Apply, by contrast, treats a missing row as version 7.
        return int.TryParse(cmd.ExecuteScalar() as string, out var v) ? v : 1;
    }
}
