/*
 * Checks that setting PRIDANOR_DB_PASSWORD makes the program keep its SQLite file encrypted. The
 * tests set the variable, build the infrastructure, and then open the raw file directly, both with
 * and without the password. One test runs backup and restore, where the backup is written as
 * plaintext and the live file must stay encrypted after a restore. The other test creates a
 * plaintext file first and expects AddInfrastructure to encrypt it in place. Because the variable
 * is process-wide, the tests run in a non-parallel collection, and Dispose clears the variable
 * after each test.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PridaNor.Application.Common.Interfaces;
using PridaNor.Domain.Entities;
using PridaNor.Infrastructure;
using PridaNor.Infrastructure.Persistence;
using Xunit;

namespace PridaNor.Tests.Infrastructure;

/// <summary>Sets the process-wide password variable, so these run alone, after the parallel tests.</summary>
[CollectionDefinition(nameof(DatabasePasswordCollection), DisableParallelization = true)]
public class DatabasePasswordCollection;

/// <summary>The database as the program opens it when PRIDANOR_DB_PASSWORD is set.</summary>
[Collection(nameof(DatabasePasswordCollection))]
public class DatabaseEncryptionTests : IDisposable
{
    /// <summary>
    /// Clears the variable after every test, so tests in other collections that run later start the
    /// database unencrypted.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("PRIDANOR_DB_PASSWORD", null);

    /// <summary>
    /// The variable must be set before the fixture is created, because the infrastructure reads it
    /// while it builds the database.
    /// </summary>
    private static Task<InfraFixture> StartAsync(string? password)
    {
        Environment.SetEnvironmentVariable("PRIDANOR_DB_PASSWORD", password);
        return InfraFixture.CreateAsync(signIn: false);
    }

    /// <summary>
    /// An unencrypted SQLite file starts with the fixed 16-byte header "SQLite format 3" plus a NUL
    /// byte. An encrypted file does not start that way, so comparing the first 16 bytes tells the
    /// two apart.
    /// </summary>
    private static bool IsPlaintext(string path)
    {
        // Closes the program's pooled connections first, so none of them still has the file open
        // while its bytes are read.
        SqliteConnection.ClearAllPools();
        return File.ReadAllBytes(path).AsSpan(0, 16).SequenceEqual("SQLite format 3\0"u8);
    }

    private static long CountCompanies(string path, string? password = null)
    {
        // Pooling is off, so the connection really closes on dispose and does not hold the file
        // for the next check. A null password opens the file as plaintext.
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Password = password, Pooling = false }.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM Companies";
        return (long)cmd.ExecuteScalar()!;
    }

    [Fact]
    public async Task With_a_password_the_database_is_encrypted_backup_is_plaintext_and_restore_leaves_it_encrypted()
    {
        await using var f = await StartAsync("s3cret");
        Assert.False(IsPlaintext(f.DbPath));
        // Without the key, the encrypted file cannot be read as a database, so the query throws.
        Assert.Throws<SqliteException>(() => CountCompanies(f.DbPath));
        // The one company is the seeded company.
        Assert.Equal(1, CountCompanies(f.DbPath, "s3cret"));

        // The backup service returns the path it wrote, and that copy is expected to be readable
        // without the password.
        var backupPath = await f.Get<IDatabaseBackupService>().BackupAsync(Path.Combine(f.Dir, "backup.db"));
        Assert.True(IsPlaintext(backupPath));
        Assert.Equal(1, CountCompanies(backupPath));

        // This context is resolved before the restore and is reused after it, so the count below
        // shows what the same context sees once the file is replaced.
        var db = f.Get<PridaNorDbContext>();
        db.Companies.Add(new Company { Name = "After Backup Pte Ltd" });
        // Adds a second company after the backup, so a restore that did not take effect would
        // leave a count of 2.
        await db.SaveChangesAsync();
        await f.Get<IDatabaseBackupService>().RestoreAsync(backupPath);

        // Back to one company, which shows the plaintext backup's contents replaced the live data.
        Assert.Equal(1, await db.Companies.CountAsync());
        // The restore re-encrypts the copied data instead of leaving the plaintext backup's bytes
        // in place.
        Assert.False(IsPlaintext(f.DbPath));
        Assert.Equal(1, CountCompanies(f.DbPath, "s3cret"));
    }

    [Fact]
    public void A_plaintext_database_is_encrypted_when_the_program_starts_with_a_password()
    {
        // A unique file name, so parallel runs never share the file and the cleanup glob matches
        // only this test's files.
        var path = Path.Combine(Path.GetTempPath(), $"pridanor-plain-{Guid.NewGuid():N}.db");
        try
        {
            using (var conn = new SqliteConnection($"Data Source={path};Pooling=False"))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                // Uses WAL journal mode and one Companies row, so the conversion has to carry over
                // a database whose data may sit in side files.
                cmd.CommandText = "PRAGMA journal_mode = WAL; CREATE TABLE Companies (Id INTEGER); INSERT INTO Companies VALUES (1);";
                cmd.ExecuteNonQuery();
            }
            // The password is set only after the plaintext file exists, which is the case of an
            // existing unencrypted database being started with a password.
            Environment.SetEnvironmentVariable("PRIDANOR_DB_PASSWORD", "s3cret");

            // Only the service registration runs and no provider is built, so encrypting the
            // existing file happens during AddInfrastructure itself.
            new ServiceCollection().AddInfrastructure(path);

            Assert.False(IsPlaintext(path));
            Assert.Equal(1, CountCompanies(path, "s3cret"));
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            // Deletes the database along with every file whose name starts with it, such as the
            // -wal and -shm files that WAL mode leaves beside it.
            foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(path) + "*")) File.Delete(file);
        }
    }
}
