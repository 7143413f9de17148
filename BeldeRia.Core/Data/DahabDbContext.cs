/*
 * Entity Framework Core context for the shop's SQLite file, whose path the caller passes in and
 * which becomes the connection string. It exposes one set per entity and, in OnModelCreating,
 * fixes table names, unique and lookup indexes, and foreign keys with their delete rules.
 */
using BeldeRia.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace BeldeRia.Core.Data;

/// <summary>
/// The shop's SQLite database. A database made by EnsureCreated holds everything Migrator steps 2–7
/// add, with the same table, column, index and key names, since Migrator stamps it 7.
/// </summary>
public class DahabDbContext : DbContext
{
    private readonly string _path;

    /// <summary>
    /// The path is kept for OnConfiguring; the constructor takes no options, so each context
    /// connects to exactly this file.
    /// </summary>
    public DahabDbContext(string path) => _path = path;

    /// <summary>
    /// Each property calls Set&lt;T&gt;() when read rather than holding a field.
    /// </summary>
    public DbSet<Setting> Settings => Set<Setting>();
    public DbSet<User> Users => Set<User>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<AuditEntry> AuditLog => Set<AuditEntry>();
    public DbSet<Karat> Karats => Set<Karat>();
    public DbSet<PriceHistory> PriceHistory => Set<PriceHistory>();
    public DbSet<ProductCategory> ProductCategories => Set<ProductCategory>();
    public DbSet<Item> Items => Set<Item>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<InvoiceLine> InvoiceLines => Set<InvoiceLine>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<CustomerPayment> CustomerPayments => Set<CustomerPayment>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<SupplierMove> SupplierMoves => Set<SupplierMove>();
    public DbSet<CustomerDeposit> CustomerDeposits => Set<CustomerDeposit>();
    public DbSet<Pawn> Pawns => Set<Pawn>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<ExpenseCategory> ExpenseCategories => Set<ExpenseCategory>();
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<AccountMove> AccountMoves => Set<AccountMove>();
    public DbSet<GlAccount> GlAccounts => Set<GlAccount>();
    public DbSet<JournalEntry> JournalEntries => Set<JournalEntry>();
    public DbSet<JournalLine> JournalLines => Set<JournalLine>();
    public DbSet<ShiftClose> ShiftCloses => Set<ShiftClose>();
    public DbSet<TaxDoc> TaxDocs => Set<TaxDoc>();

    protected override void OnConfiguring(DbContextOptionsBuilder options) =>
        options.UseSqlite($"Data Source={_path}");

    protected override void OnModelCreating(ModelBuilder b)
    {
        // Table names are set explicitly so they do not depend on the names of the set properties.
        b.Entity<AuditEntry>().ToTable("AuditLog");
        b.Entity<PriceHistory>().ToTable("PriceHistory");
        // Usernames are unique, so a second user with the same name fails at the database.
        b.Entity<User>().HasIndex(u => u.Username).IsUnique();
        // Restrict means a role cannot be deleted while any user still points at it.
        b.Entity<User>().HasOne(u => u.Role).WithMany().HasForeignKey(u => u.RoleId).OnDelete(DeleteBehavior.Restrict);
        // Barcode is unique, while SupplierId and Rfid get plain lookup indexes, so repeated Rfid
        // values are allowed.
        b.Entity<Item>().HasIndex(i => i.Barcode).IsUnique();
        b.Entity<Item>().HasIndex(i => i.SupplierId);
        b.Entity<Item>().HasIndex(i => i.Rfid);
        b.Entity<Invoice>().HasIndex(i => i.Number).IsUnique();

        // Migrator step 2
        b.Entity<TaxDoc>().HasIndex(d => d.Number).IsUnique();
        b.Entity<TaxDoc>().HasIndex(d => d.InvoiceId);
        b.Entity<TaxDoc>().HasIndex(d => d.Status);
        // Migrator step 4
        b.Entity<AccountMove>().HasOne(m => m.Account).WithMany().HasForeignKey(m => m.AccountId)
            .OnDelete(DeleteBehavior.Restrict);
        // One composite index serves an account's moves in time order; the other finds moves by
        // RefType and RefId.
        b.Entity<AccountMove>().HasIndex(m => new { m.AccountId, m.CreatedAt });
        b.Entity<AccountMove>().HasIndex(m => new { m.RefType, m.RefId });
        // Migrator step 5
        b.Entity<SupplierMove>().HasOne<Supplier>().WithMany().HasForeignKey(m => m.SupplierId)
            .OnDelete(DeleteBehavior.Restrict).HasConstraintName("FK_SupplierMoves_Suppliers");
        b.Entity<SupplierMove>().HasIndex(m => new { m.SupplierId, m.CreatedAt });
        b.Entity<SupplierMove>().HasIndex(m => new { m.RefType, m.RefId });
        b.Entity<CustomerDeposit>().HasIndex(d => d.Number).IsUnique();
        b.Entity<CustomerDeposit>().HasIndex(d => d.Status);
        // Migrator step 6
        b.Entity<GlAccount>().HasIndex(a => a.Code).IsUnique();
        b.Entity<JournalEntry>().HasIndex(e => e.Date);
        // AutoKey is indexed but not unique, so several entries may share a value.
        b.Entity<JournalEntry>().HasIndex(e => e.AutoKey);
        // Deleting a journal entry deletes its lines, while a GL account used by any line cannot
        // be deleted.
        b.Entity<JournalLine>().HasOne(l => l.Entry).WithMany(e => e.Lines).HasForeignKey(l => l.EntryId)
            .OnDelete(DeleteBehavior.Cascade);
        b.Entity<JournalLine>().HasOne(l => l.GlAccount).WithMany().HasForeignKey(l => l.GlAccountId)
            .OnDelete(DeleteBehavior.Restrict);
        // Migrator step 7
        b.Entity<Pawn>().HasIndex(p => p.Number).IsUnique();
        b.Entity<Pawn>().HasIndex(p => p.Status);
    }
}
