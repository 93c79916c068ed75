/*
 * Creates the whole SQLite schema in one EF Core migration, and Down removes it again. Up first
 * creates the tables that have no foreign keys of their own, then each table holding foreign keys
 * after the tables it points to, then indexes on those key columns. Every table has an
 * autoincrement integer Id; booleans and enums are stored as INTEGER, while strings, dates and
 * decimals are TEXT. Only a few id columns are foreign keys: every CompanyId except the one in
 * UserCompanies, and several other ids, are plain integers the database does not check. Ten of the
 * fourteen foreign keys cascade on delete, and the other four use no-action.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PridaNor.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Unlike the other tables, most columns here have database defaults, so an insert that
            // names only CompanyId still succeeds. EventType, SourceApp and TargetApp become
            // empty, Payload becomes the JSON empty object, Status becomes Pending, RetryCount
            // becomes 0 and CreatedAt becomes the minimum DateTime. The table has CreatedAt but no
            // UpdatedAt column.
            migrationBuilder.CreateTable(
                name: "_IntegrationEvents",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    EventType = table.Column<string>(type: "TEXT", nullable: false, defaultValue: ""),
                    SourceApp = table.Column<string>(type: "TEXT", nullable: false, defaultValue: ""),
                    TargetApp = table.Column<string>(type: "TEXT", nullable: false, defaultValue: ""),
                    Payload = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "{}"),
                    Status = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "Pending"),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)),
                    ProcessedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CorrelationId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Only the primary key is declared; no foreign key ties CompanyId or
                    // CorrelationId to any table.
                    table.PrimaryKey("PK__IntegrationEvents", x => x.Id);
                });

            // The chart-of-accounts table, created early because BankAccounts, Budgets,
            // ExpenseCategories, JournalEntryLines and InvoiceLines all reference it.
            // ParentAccountId has no foreign key, so the database does not check the account tree,
            // and Balance is a decimal kept as TEXT.
            migrationBuilder.CreateTable(
                name: "Accounts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    AccountType = table.Column<int>(type: "INTEGER", nullable: false),
                    AccountSubType = table.Column<int>(type: "INTEGER", nullable: false),
                    ParentAccountId = table.Column<int>(type: "INTEGER", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    IsSystemAccount = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    Balance = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the target of five foreign keys; four of them cascade, and the one
                    // from ExpenseCategories does not.
                    table.PrimaryKey("PK_Accounts", x => x.Id);
                });

            // A minimal document table that holds only CompanyId and a required FileName beside
            // the timestamps; nothing references it and it references nothing.
            migrationBuilder.CreateTable(
                name: "AcctDocuments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Because of the autoincrement annotation, an Id freed by a deleted row is
                    // never reused; a new row gets one above the highest Id ever given.
                    table.PrimaryKey("PK_AcctDocuments", x => x.Id);
                });

            // Bank activity rows. BankAccountId and MatchedJournalEntryId are plain integers with
            // no foreign key, so a transaction stays when its bank account or matched entry is
            // deleted; Amount keeps its exact decimal digits as TEXT.
            migrationBuilder.CreateTable(
                name: "BankTransactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    BankAccountId = table.Column<int>(type: "INTEGER", nullable: false),
                    TransactionDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Reference = table.Column<string>(type: "TEXT", nullable: true),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    TransactionType = table.Column<int>(type: "INTEGER", nullable: false),
                    ReconciliationStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    MatchedJournalEntryId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // No index is declared on BankAccountId or TransactionDate, so listing one
                    // account's transactions by date reads the whole table.
                    table.PrimaryKey("PK_BankTransactions", x => x.Id);
                });

            // Company table with no CompanyId of its own. Only UserCompanies has a foreign key to
            // it; every other CompanyId column is unchecked, so deleting a company leaves that
            // data in place.
            migrationBuilder.CreateTable(
                name: "Companies",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Uen = table.Column<string>(type: "TEXT", nullable: true),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    ContactEmail = table.Column<string>(type: "TEXT", nullable: true),
                    ContactPhone = table.Column<string>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    IrasOrganizationId = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Deleting a company row cascades only to its UserCompanies links.
                    table.PrimaryKey("PK_Companies", x => x.Id);
                });

            // Key-value settings per company. Value is nullable, and no unique index covers
            // CompanyId with Key, so the database accepts two rows with the same key for one
            // company.
            migrationBuilder.CreateTable(
                name: "CompanySettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // With no index on CompanyId, reading one company's settings scans every row.
                    table.PrimaryKey("PK_CompanySettings", x => x.Id);
                });

            // Contacts are referenced by Invoices with cascade and by Expenses without it, so the
            // outcome of a hard delete depends on which of the two tables point at the contact.
            migrationBuilder.CreateTable(
                name: "Contacts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    ContactType = table.Column<int>(type: "INTEGER", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Phone = table.Column<string>(type: "TEXT", nullable: true),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    TaxIdNumber = table.Column<string>(type: "TEXT", nullable: true),
                    PaymentTermsDays = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // IsActive has no database default, and the Contact entity starts it as false,
                    // so rows saved without setting it are inactive.
                    table.PrimaryKey("PK_Contacts", x => x.Id);
                });

            // Staff table. The business code is kept in EmployeeCode, which corresponds to the
            // entity's EmployeeId property, while Id stays the key; no unique index stops two
            // employees sharing a code.
            migrationBuilder.CreateTable(
                name: "Employees",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    EmployeeCode = table.Column<string>(type: "TEXT", nullable: false),
                    FirstName = table.Column<string>(type: "TEXT", nullable: false),
                    LastName = table.Column<string>(type: "TEXT", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: false),
                    Phone = table.Column<string>(type: "TEXT", nullable: true),
                    Department = table.Column<string>(type: "TEXT", nullable: false),
                    JobTitle = table.Column<string>(type: "TEXT", nullable: false),
                    HireDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    TerminationDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    MonthlySalary = table.Column<decimal>(type: "TEXT", nullable: false),
                    BankAccountNumber = table.Column<string>(type: "TEXT", nullable: true),
                    BankName = table.Column<string>(type: "TEXT", nullable: true),
                    TaxIdNumber = table.Column<string>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // MonthlySalary, like every decimal here, has TEXT type, so a raw SQL ORDER BY
                    // on it compares text and puts 10.00 before 9.00.
                    table.PrimaryKey("PK_Employees", x => x.Id);
                });

            // Fiscal years per company. FiscalPeriods references this table with cascade, so
            // hard-deleting a year removes its periods. Nothing in the schema limits a company to
            // one IsCurrent year.
            migrationBuilder.CreateTable(
                name: "FiscalYears",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsCurrent = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsClosed = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // IsCurrent and IsClosed are INTEGER columns that hold 0 for false and 1 for
                    // true.
                    table.PrimaryKey("PK_FiscalYears", x => x.Id);
                });

            // One row per GST return, with all its amounts as TEXT decimals. No index or unique
            // constraint covers CompanyId with PeriodStart, so the database does not refuse
            // overlapping returns for one company.
            migrationBuilder.CreateTable(
                name: "GstReturns",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    PeriodStart = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PeriodEnd = table.Column<DateTime>(type: "TEXT", nullable: false),
                    StandardRatedSupplies = table.Column<decimal>(type: "TEXT", nullable: false),
                    ZeroRatedSupplies = table.Column<decimal>(type: "TEXT", nullable: false),
                    ExemptSupplies = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalTaxableSupplies = table.Column<decimal>(type: "TEXT", nullable: false),
                    OutputTax = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalTaxablePurchases = table.Column<decimal>(type: "TEXT", nullable: false),
                    InputTax = table.Column<decimal>(type: "TEXT", nullable: false),
                    TaxAdjustments = table.Column<decimal>(type: "TEXT", nullable: false),
                    NetGst = table.Column<decimal>(type: "TEXT", nullable: false),
                    FiledDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // FiledDate may be null, and Status holds the GstReturnStatus number, such as
                    // 1 for Filed.
                    table.PrimaryKey("PK_GstReturns", x => x.Id);
                });

            // Log of sync runs with no foreign keys and no extra indexes, so reading it by company
            // scans the table.
            migrationBuilder.CreateTable(
                name: "IntegrationSyncLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    Provider = table.Column<string>(type: "TEXT", nullable: false),
                    SyncType = table.Column<string>(type: "TEXT", nullable: false),
                    Direction = table.Column<string>(type: "TEXT", nullable: false),
                    SyncStartedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SyncCompletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RecordsProcessed = table.Column<int>(type: "INTEGER", nullable: false),
                    RecordsCreated = table.Column<int>(type: "INTEGER", nullable: false),
                    RecordsUpdated = table.Column<int>(type: "INTEGER", nullable: false),
                    RecordsFailed = table.Column<int>(type: "INTEGER", nullable: false),
                    IsSuccess = table.Column<bool>(type: "INTEGER", nullable: false),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The record counts are separate INTEGER columns; nothing checks that created,
                    // updated and failed add up to processed.
                    table.PrimaryKey("PK_IntegrationSyncLogs", x => x.Id);
                });

            // Journal headers. EntryNumber has no unique index, so the database does not refuse
            // duplicate numbers, and JournalEntryLines cascade from this table, so a hard delete
            // removes the lines too.
            migrationBuilder.CreateTable(
                name: "JournalEntries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    EntryNumber = table.Column<string>(type: "TEXT", nullable: false),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Reference = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    IsAdjusting = table.Column<bool>(type: "INTEGER", nullable: false),
                    PostedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PostedBy = table.Column<int>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // PostedBy is a plain integer with no foreign key to Users.
                    table.PrimaryKey("PK_JournalEntries", x => x.Id);
                });

            // Notifications per company. RelatedEntityType and RelatedEntityId form a loose
            // pointer that no foreign key checks.
            migrationBuilder.CreateTable(
                name: "Notifications",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: false),
                    RelatedEntityType = table.Column<string>(type: "TEXT", nullable: true),
                    RelatedEntityId = table.Column<int>(type: "INTEGER", nullable: true),
                    DueDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsRead = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsDismissed = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // IsRead and IsDismissed are separate flags, so a notification can be
                    // dismissed without being read.
                    table.PrimaryKey("PK_Notifications", x => x.Id);
                });

            // Recurring schedules. TemplateJournalEntryId has no foreign key, so deleting the
            // template entry leaves this id pointing nowhere.
            migrationBuilder.CreateTable(
                name: "RecurringTransactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Frequency = table.Column<int>(type: "INTEGER", nullable: false),
                    NextRunDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastRunDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    TemplateJournalEntryId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Frequency stores the RecurrenceFrequency number, for example 2 for Monthly.
                    table.PrimaryKey("PK_RecurringTransactions", x => x.Id);
                });

            // Tax codes, with Rate as a TEXT decimal fraction. Only JournalEntryLines references
            // this table by foreign key; the TaxCodeId columns of Expenses and InvoiceLines are
            // unchecked integers.
            migrationBuilder.CreateTable(
                name: "TaxCodes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Rate = table.Column<decimal>(type: "TEXT", nullable: false),
                    TaxType = table.Column<int>(type: "INTEGER", nullable: false),
                    GstType = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // TaxType and GstType are stored as enum numbers, so a standard-rated sales
                    // code holds 0 in both columns.
                    table.PrimaryKey("PK_TaxCodes", x => x.Id);
                });

            // Users table with no company column and a required PinHash. There is no unique index
            // on Email or PhoneNumber, so the database itself accepts duplicates.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Email = table.Column<string>(type: "TEXT", nullable: false),
                    PhoneNumber = table.Column<string>(type: "TEXT", nullable: false),
                    PinHash = table.Column<string>(type: "TEXT", nullable: false),
                    FullName = table.Column<string>(type: "TEXT", nullable: false),
                    Role = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastLoginAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Role holds the UserRole number: 0 for Business, 1 for Admin.
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // Bank accounts, each tied to a ledger account by AccountId and created after Accounts
            // because its foreign key points there. CurrentBalance is a TEXT decimal kept
            // separately from the ledger account's Balance.
            migrationBuilder.CreateTable(
                name: "BankAccounts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    AccountId = table.Column<int>(type: "INTEGER", nullable: false),
                    BankName = table.Column<string>(type: "TEXT", nullable: false),
                    AccountNumber = table.Column<string>(type: "TEXT", nullable: false),
                    AccountName = table.Column<string>(type: "TEXT", nullable: false),
                    Currency = table.Column<string>(type: "TEXT", nullable: false),
                    CurrentBalance = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // AccountId is required, so while foreign keys are enforced every bank account
                    // must point at an existing ledger account.
                    table.PrimaryKey("PK_BankAccounts", x => x.Id);
                    // Cascade: hard-deleting the ledger account deletes this bank account row too,
                    // while its BankTransactions rows stay because they have no foreign key to it.
                    table.ForeignKey(
                        name: "FK_BankAccounts_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Budget amounts per account and period of a fiscal year. FiscalYearId has no foreign
            // key and only AccountId is checked, so a budget remains after its fiscal year is
            // deleted.
            migrationBuilder.CreateTable(
                name: "Budgets",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    FiscalYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    AccountId = table.Column<int>(type: "INTEGER", nullable: false),
                    Period = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Period is a plain integer; nothing ties it to a FiscalPeriods row.
                    table.PrimaryKey("PK_Budgets", x => x.Id);
                    // Deleting the account deletes its budgets as well.
                    table.ForeignKey(
                        name: "FK_Budgets_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Categories may link to an account. AccountId is nullable, so a category with no
            // account passes the foreign key check.
            migrationBuilder.CreateTable(
                name: "ExpenseCategories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    AccountId = table.Column<int>(type: "INTEGER", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExpenseCategories", x => x.Id);
                    // No onDelete is given, so the default no-action rule applies: while SQLite
                    // enforces foreign keys, an account still used by a category cannot be
                    // deleted.
                    table.ForeignKey(
                        name: "FK_ExpenseCategories_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id");
                });

            // Link table between users and companies with an IsDefault flag. Only CompanyId has a
            // foreign key and UserId is unchecked; with no unique index on the pair, a user can be
            // linked to one company twice or have several default rows.
            migrationBuilder.CreateTable(
                name: "UserCompanies",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserCompanies", x => x.Id);
                    // Deleting a company deletes its links; deleting a user leaves them in place.
                    table.ForeignKey(
                        name: "FK_UserCompanies_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Invoice headers, created after Contacts because ContactId is a required foreign key
            // to it. InvoiceNumber has no unique index, and the money fields are TEXT decimals.
            migrationBuilder.CreateTable(
                name: "Invoices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    InvoiceNumber = table.Column<string>(type: "TEXT", nullable: false),
                    InvoiceType = table.Column<int>(type: "INTEGER", nullable: false),
                    ContactId = table.Column<int>(type: "INTEGER", nullable: false),
                    IssueDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DueDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    SubTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    TaxTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    Total = table.Column<decimal>(type: "TEXT", nullable: false),
                    AmountPaid = table.Column<decimal>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Status and InvoiceType store enum numbers, and AmountPaid is kept as its own
                    // column beside Total rather than summed from Payments.
                    table.PrimaryKey("PK_Invoices", x => x.Id);
                    // Cascade from Contacts, and InvoiceLines cascade from here, so deleting a
                    // contact removes its invoices and their lines in one statement. A Payments
                    // row pointing at one of those invoices uses no-action, so it makes the whole
                    // delete fail while foreign keys are enforced.
                    table.ForeignKey(
                        name: "FK_Invoices_Contacts_ContactId",
                        column: x => x.ContactId,
                        principalTable: "Contacts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Periods of a fiscal year, created after FiscalYears. No unique index covers
            // FiscalYearId with PeriodNumber, so two periods of one year can share a number.
            migrationBuilder.CreateTable(
                name: "FiscalPeriods",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    FiscalYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    PeriodNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ClosedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ClosedBy = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FiscalPeriods", x => x.Id);
                    // Deleting a fiscal year removes its periods.
                    table.ForeignKey(
                        name: "FK_FiscalPeriods_FiscalYears_FiscalYearId",
                        column: x => x.FiscalYearId,
                        principalTable: "FiscalYears",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Lines of journal entries, created after Accounts, JournalEntries and TaxCodes
            // because it holds a foreign key to each. DebitAmount and CreditAmount are separate
            // columns, and nothing here checks that one of them is zero or that an entry balances.
            migrationBuilder.CreateTable(
                name: "JournalEntryLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    JournalEntryId = table.Column<int>(type: "INTEGER", nullable: false),
                    AccountId = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    DebitAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreditAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    TaxCodeId = table.Column<int>(type: "INTEGER", nullable: true),
                    GstAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Each line needs a JournalEntryId and an AccountId; only TaxCodeId may be
                    // null.
                    table.PrimaryKey("PK_JournalEntryLines", x => x.Id);
                    // Cascade from Accounts: hard-deleting an account deletes every journal line
                    // that uses it.
                    table.ForeignKey(
                        name: "FK_JournalEntryLines_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade from JournalEntries: on a hard delete the lines are removed with
                    // their header.
                    table.ForeignKey(
                        name: "FK_JournalEntryLines_JournalEntries_JournalEntryId",
                        column: x => x.JournalEntryId,
                        principalTable: "JournalEntries",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // TaxCodeId is nullable and uses no-action: a null value passes, and while
                    // keys are enforced a tax code still named by a line cannot be deleted.
                    table.ForeignKey(
                        name: "FK_JournalEntryLines_TaxCodes_TaxCodeId",
                        column: x => x.TaxCodeId,
                        principalTable: "TaxCodes",
                        principalColumn: "Id");
                });

            // Expense rows, created after Contacts and ExpenseCategories. Only ContactId and
            // ExpenseCategoryId have foreign keys; TaxCodeId, AccountId and BankAccountId are
            // unchecked integers, and ReceiptPath is plain text.
            migrationBuilder.CreateTable(
                name: "Expenses",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    ExpenseCategoryId = table.Column<int>(type: "INTEGER", nullable: false),
                    ContactId = table.Column<int>(type: "INTEGER", nullable: true),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    TaxCodeId = table.Column<int>(type: "INTEGER", nullable: true),
                    TaxAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    PaymentMethod = table.Column<int>(type: "INTEGER", nullable: false),
                    AccountId = table.Column<int>(type: "INTEGER", nullable: true),
                    BankAccountId = table.Column<int>(type: "INTEGER", nullable: true),
                    ReceiptPath = table.Column<string>(type: "TEXT", nullable: true),
                    IsReimbursable = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Expenses", x => x.Id);
                    // Nullable with no-action: an expense without a contact passes, and while keys
                    // are enforced an expense blocks deleting its contact.
                    table.ForeignKey(
                        name: "FK_Expenses_Contacts_ContactId",
                        column: x => x.ContactId,
                        principalTable: "Contacts",
                        principalColumn: "Id");
                    // Required and cascading: deleting a category deletes all its expenses,
                    // whether they are soft-deleted or not.
                    table.ForeignKey(
                        name: "FK_Expenses_ExpenseCategories_ExpenseCategoryId",
                        column: x => x.ExpenseCategoryId,
                        principalTable: "ExpenseCategories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Invoice lines, created after Accounts and Invoices. TaxCodeId is unchecked, and
            // Amount is a stored column rather than computed from Quantity and UnitPrice.
            migrationBuilder.CreateTable(
                name: "InvoiceLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    InvoiceId = table.Column<int>(type: "INTEGER", nullable: false),
                    AccountId = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    TaxCodeId = table.Column<int>(type: "INTEGER", nullable: true),
                    TaxAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    GstType = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // GstType on each line stores the GstType number, so a zero-rated line holds
                    // 1.
                    table.PrimaryKey("PK_InvoiceLines", x => x.Id);
                    // Cascade from Accounts: hard-deleting an account removes the invoice lines
                    // that use it, and the stored totals of their invoices are not changed.
                    table.ForeignKey(
                        name: "FK_InvoiceLines_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade from Invoices: lines are removed together with their invoice.
                    table.ForeignKey(
                        name: "FK_InvoiceLines_Invoices_InvoiceId",
                        column: x => x.InvoiceId,
                        principalTable: "Invoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Payments, created after Invoices. InvoiceId is nullable, BankAccountId is unchecked,
            // and Status holds the PaymentStatus number.
            migrationBuilder.CreateTable(
                name: "Payments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    InvoiceId = table.Column<int>(type: "INTEGER", nullable: true),
                    PaymentDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    PaymentMethod = table.Column<int>(type: "INTEGER", nullable: false),
                    Reference = table.Column<string>(type: "TEXT", nullable: true),
                    BankAccountId = table.Column<int>(type: "INTEGER", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Payments carry their own CompanyId, so a payment with no invoice still
                    // belongs to a company.
                    table.PrimaryKey("PK_Payments", x => x.Id);
                    // No onDelete is given, so the default no-action rule applies: while foreign
                    // keys are enforced, an invoice with payments cannot be hard-deleted, not even
                    // through the Contacts cascade.
                    table.ForeignKey(
                        name: "FK_Payments_Invoices_InvoiceId",
                        column: x => x.InvoiceId,
                        principalTable: "Invoices",
                        principalColumn: "Id");
                });

            // Composite index for finding events by target app and status. SQLite can use it to
            // filter on TargetApp alone or on both columns, as in TargetApp = X and Status =
            // Pending, but not to filter on Status alone.
            migrationBuilder.CreateIndex(
                name: "IX__IntegrationEvents_TargetApp_Status",
                table: "_IntegrationEvents",
                columns: new[] { "TargetApp", "Status" });

            // SQLite does not index foreign key columns by itself. This index and the
            // single-column ones after it let joins, cascades and no-action checks find child rows
            // without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_BankAccounts_AccountId",
                table: "BankAccounts",
                column: "AccountId");

            // Lets a delete of an account find its budgets to cascade.
            migrationBuilder.CreateIndex(
                name: "IX_Budgets_AccountId",
                table: "Budgets",
                column: "AccountId");

            // Used when an account is deleted, to check for categories that still point at it.
            migrationBuilder.CreateIndex(
                name: "IX_ExpenseCategories_AccountId",
                table: "ExpenseCategories",
                column: "AccountId");

            // Backs the no-action check when a contact is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Expenses_ContactId",
                table: "Expenses",
                column: "ContactId");

            // Backs the cascade from a deleted category to its expenses.
            migrationBuilder.CreateIndex(
                name: "IX_Expenses_ExpenseCategoryId",
                table: "Expenses",
                column: "ExpenseCategoryId");

            // Backs the cascade from a fiscal year to its periods, and lookups of a year's
            // periods.
            migrationBuilder.CreateIndex(
                name: "IX_FiscalPeriods_FiscalYearId",
                table: "FiscalPeriods",
                column: "FiscalYearId");

            // Backs the cascade from an account to its invoice lines.
            migrationBuilder.CreateIndex(
                name: "IX_InvoiceLines_AccountId",
                table: "InvoiceLines",
                column: "AccountId");

            // Lets an invoice's lines be read or cascaded without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_InvoiceLines_InvoiceId",
                table: "InvoiceLines",
                column: "InvoiceId");

            // Backs both listing a contact's invoices and the cascade from Contacts.
            migrationBuilder.CreateIndex(
                name: "IX_Invoices_ContactId",
                table: "Invoices",
                column: "ContactId");

            // Finds every journal line of an account, including for the cascade from Accounts.
            migrationBuilder.CreateIndex(
                name: "IX_JournalEntryLines_AccountId",
                table: "JournalEntryLines",
                column: "AccountId");

            // Finds the lines of one journal entry, and is also used by its cascade.
            migrationBuilder.CreateIndex(
                name: "IX_JournalEntryLines_JournalEntryId",
                table: "JournalEntryLines",
                column: "JournalEntryId");

            // Backs the no-action check when a tax code is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_JournalEntryLines_TaxCodeId",
                table: "JournalEntryLines",
                column: "TaxCodeId");

            // Backs the no-action check when an invoice is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Payments_InvoiceId",
                table: "Payments",
                column: "InvoiceId");

            // Finds a company's user links; there is no index on UserId, so finding a user's
            // companies scans the table.
            migrationBuilder.CreateIndex(
                name: "IX_UserCompanies_CompanyId",
                table: "UserCompanies",
                column: "CompanyId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops tables before the tables they reference. The first group has no incoming
            // foreign key; ExpenseCategories, FiscalYears, JournalEntries, TaxCodes, Invoices,
            // Companies, Accounts and Contacts follow once nothing points at them. All data in
            // them is lost.
            migrationBuilder.DropTable(
                name: "_IntegrationEvents");

            migrationBuilder.DropTable(
                name: "AcctDocuments");

            migrationBuilder.DropTable(
                name: "BankAccounts");

            migrationBuilder.DropTable(
                name: "BankTransactions");

            migrationBuilder.DropTable(
                name: "Budgets");

            migrationBuilder.DropTable(
                name: "CompanySettings");

            migrationBuilder.DropTable(
                name: "Employees");

            // Expenses is dropped before ExpenseCategories and Contacts, which it references.
            migrationBuilder.DropTable(
                name: "Expenses");

            migrationBuilder.DropTable(
                name: "FiscalPeriods");

            migrationBuilder.DropTable(
                name: "GstReturns");

            migrationBuilder.DropTable(
                name: "IntegrationSyncLogs");

            // InvoiceLines, and Payments below it, must be gone before Invoices is dropped.
            migrationBuilder.DropTable(
                name: "InvoiceLines");

            // Dropped before JournalEntries, TaxCodes and Accounts, all of which it references.
            migrationBuilder.DropTable(
                name: "JournalEntryLines");

            migrationBuilder.DropTable(
                name: "Notifications");

            migrationBuilder.DropTable(
                name: "Payments");

            migrationBuilder.DropTable(
                name: "RecurringTransactions");

            // Dropped before Companies, the only table it has a foreign key to.
            migrationBuilder.DropTable(
                name: "UserCompanies");

            migrationBuilder.DropTable(
                name: "Users");

            migrationBuilder.DropTable(
                name: "ExpenseCategories");

            migrationBuilder.DropTable(
                name: "FiscalYears");

            migrationBuilder.DropTable(
                name: "JournalEntries");

            migrationBuilder.DropTable(
                name: "TaxCodes");

            // Invoices references Contacts, so it is dropped first.
            migrationBuilder.DropTable(
                name: "Invoices");

            migrationBuilder.DropTable(
                name: "Companies");

            // Accounts is dropped only after BankAccounts, Budgets, ExpenseCategories,
            // InvoiceLines and JournalEntryLines.
            migrationBuilder.DropTable(
                name: "Accounts");

            // Contacts is dropped last, since both Expenses and Invoices referenced it.
            migrationBuilder.DropTable(
                name: "Contacts");
        }
    }
}
