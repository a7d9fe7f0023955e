using Microsoft.Data.Sqlite;
using GALREDOR.Core;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Holds one SqliteConnection plus the file and directory handles for its whole lifetime. Callers
/// must dispose it to release them and to rewrite the ledger evidence.
/// </summary>
public sealed class StateStore : IDisposable
{
    /// <summary>
    /// Passes a null checkpoint, so migration runs without progress callbacks.
    /// </summary>
    public StateStore(string databasePath) : this(databasePath, null) { }
    /// <summary>
    /// The optional migrationCheckpoint receives labels such as "SchemaValidated", "SchemaStep:2"
    /// and "SchemaCommitted" from EnsureCompatibleSchema.
    /// </summary>
    public StateStore(string databasePath, Action<string> migrationCheckpoint)
    {
        // The path is resolved once, so the ledger entry, the reparse check and the connection
        // string all use the same absolute name.
        this.databasePath = Path.GetFullPath(databasePath);
        var parent = Path.GetDirectoryName(this.databasePath)!;
        // With pooling off, disposing the connection closes the file instead of parking it in a
        // pool. The connection is only built here and is not opened until the file checks below
        // pass.
        connection = new(new SqliteConnectionStringBuilder { DataSource=this.databasePath, Mode=SqliteOpenMode.ReadWriteCreate, Pooling=false }.ToString());
        try
        {
            // The returned handle is kept in databaseParents until Dispose, and the catch block
            // releases it if construction fails.
            databaseParents = NativeFiles.PinOrCreateAncestors(parent);
            SafePaths.EnsureNoReparsePoints(this.databasePath);
            // Only a missing file is created. FileMode.CreateNew throws if the file appeared in
            // the meantime, so an existing database is never truncated.
            if (!File.Exists(this.databasePath))
            {
                // One atomic primitive creates an exclusive never-written database image.
                using var created = new FileStream(this.databasePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                new LocalFileLedger(parent).Record(Path.GetFileName(this.databasePath),
                    LocalFileLedger.Evidence(created));
            }
            // FileShare.ReadWrite lets SQLite open the same file for writing while this read
            // handle stays open. The link-count and ledger checks inspect this handle, and Dispose
            // later takes its evidence from it.
            databasePin = new FileStream(this.databasePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A link count other than 1, or a file the ledger does not own, aborts construction
            // before SQLite reads the file. The catch block then releases the handles and leaves
            // the file untouched.
            if (NativeFiles.Info(databasePin.SafeFileHandle).Links != 1 ||
                !new LocalFileLedger(parent).Owns(databasePin.SafeFileHandle)) throw new IOException("Unrecognized or multiply linked database preserved");
            connection.Open();
            // foreign_keys=ON makes SQLite enforce this connection's REFERENCES clauses.
            // synchronous=FULL syncs at every commit. busy_timeout makes a locked write wait up to
            // 5000 ms before failing. trusted_schema=OFF limits which functions schema-defined SQL
            // may call.
            Execute("PRAGMA foreign_keys=ON; PRAGMA synchronous=FULL; PRAGMA busy_timeout=5000; PRAGMA trusted_schema=OFF;");
            EnsureCompatibleSchema(migrationCheckpoint);
        }
        catch
        {
            // The null-conditional disposals cover a failure that happens before the pins are
            // assigned. The bare throw rethrows the original exception.
            connection.Dispose();
            databasePin?.Dispose();
            databaseParents?.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Runs a statement that takes no parameters and has no result, outside any transaction.
    /// </summary>
    private void Execute(string sql) { using var c=connection.CreateCommand(); c.CommandText=sql; c.ExecuteNonQuery(); }
    public void ConfirmMapping(IEnumerable<DcsCandidate> selected)
    {
        // The list is materialized so the validation pass and the insert pass see the same
        // candidates.
        var list = selected.ToList();
        if (list.Count == 0) throw new InvalidOperationException("No mapping selected.");
        // Every candidate is checked before the transaction opens, so one stale or redirected path
        // leaves the table untouched.
        foreach (var c in list) { if (!c.IsAvailable) throw new IOException("Target no longer plausible."); SafePaths.EnsureNoReparsePoints(c.Path); }
        using var tx = connection.BeginTransaction();
        foreach (var c in list)
        {
            // Trailing separators are trimmed, so "D:\Games\X\" and "D:\Games\X" resolve to the
            // same row.
            var canonical = Path.GetFullPath(c.Path).TrimEnd(Path.DirectorySeparatorChar);
            // An existing row with the same kind that is still enabled is skipped, which makes
            // repeated confirmation, or a duplicate in the list, a no-op. A different kind or a
            // disabled row aborts the whole batch, because the transaction is disposed without
            // commit. Matching ignores case because the path column is COLLATE NOCASE.
            using (var existing=connection.CreateCommand()) { existing.Transaction=tx; existing.CommandText="SELECT kind,enabled FROM targets WHERE path=$path"; existing.Parameters.AddWithValue("$path",canonical); using var reader=existing.ExecuteReader(); if (reader.Read()) { if (reader.GetString(0)!=c.Kind.ToString() || reader.GetInt32(1)!=1) throw new InvalidOperationException("Existing target requires explicit management change."); continue; } }
            using var cmd = connection.CreateCommand();
            cmd.Transaction=tx;
            cmd.CommandText = "INSERT INTO targets(id,path,kind,enabled) VALUES($id,$path,$kind,1)";
            cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
            cmd.Parameters.AddWithValue("$path", canonical);
            cmd.Parameters.AddWithValue("$kind", c.Kind.ToString());
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }
    /// <summary>
    /// No transaction is used. enabled takes the schema default of 1, and a path already present
    /// makes the UNIQUE constraint throw.
    /// </summary>
    public void ConfirmTarget(string id,string path,string kind)
    {
        using var c = connection.CreateCommand();
        c.CommandText = "INSERT INTO targets(id,path,kind) VALUES($id,$path,$kind)";
        c.Parameters.AddWithValue("$id", id); c.Parameters.AddWithValue("$path", Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar));
        c.Parameters.AddWithValue("$kind", kind); c.ExecuteNonQuery();
    }
    /// <summary>
    /// The enabled row of this kind moves from oldPath to newPath. If nothing changed, the call
    /// still succeeds when an enabled row already sits at newPath, so repeating a completed
    /// reassignment works; otherwise it throws and rolls back. Both paths are compared exactly as
    /// passed, apart from case.
    /// </summary>
    internal void ReassignRecordedTarget(string oldPath,string newPath,string kind) { using var tx=connection.BeginTransaction(); using var c=connection.CreateCommand(); c.Transaction=tx; c.CommandText="UPDATE targets SET path=$new WHERE path=$old AND kind=$kind AND enabled=1"; c.Parameters.AddWithValue("$old",oldPath); c.Parameters.AddWithValue("$new",newPath); c.Parameters.AddWithValue("$kind",kind); if(c.ExecuteNonQuery()!=1){ c.CommandText="SELECT COUNT(*) FROM targets WHERE path=$new AND kind=$kind AND enabled=1"; if(Convert.ToInt32(c.ExecuteScalar())!=1) throw new IOException("Recorded mapping changed during recovery"); } tx.Commit(); }
    /// <summary>
    /// The insert relies on column order (id, target_id, package_id, stage, updated_utc). The
    /// Planned event is written in the same transaction, so an operation never exists without its
    /// first history row.
    /// </summary>
    public void Plan(string id, string targetId, string packageId)
    {
        using var tx = connection.BeginTransaction();
        using var cmd = connection.CreateCommand();
        cmd.Transaction=tx;
        cmd.CommandText = "INSERT INTO operations VALUES($id,$target,$package,$stage,$utc)";
        cmd.Parameters.AddWithValue("$id", id); cmd.Parameters.AddWithValue("$target", targetId);
        cmd.Parameters.AddWithValue("$package", packageId); cmd.Parameters.AddWithValue("$stage", (int)OperationStage.Planned);
        cmd.Parameters.AddWithValue("$utc", DateTimeOffset.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
        AddEvent(tx, id, OperationStage.Planned);
        tx.Commit();
    }
    /// <summary>
    /// The caller's transaction must be passed in. AUTOINCREMENT sequence numbers give the order of
    /// the stage history.
    /// </summary>
    private void AddEvent(SqliteTransaction tx, string id, OperationStage stage)
    {
        using var e = connection.CreateCommand();
        e.Transaction=tx;
        e.CommandText = "INSERT INTO operation_events(operation_id,stage,utc) VALUES($id,$stage,$utc)";
        e.Parameters.AddWithValue("$id",id); e.Parameters.AddWithValue("$stage",(int)stage); e.Parameters.AddWithValue("$utc",DateTimeOffset.UtcNow.ToString("O")); e.ExecuteNonQuery();
    }
    /// <summary>
    /// An unknown id throws KeyNotFoundException rather than returning a default stage.
    /// </summary>
    public OperationStage Stage(string id)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT stage FROM operations WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        object r = cmd.ExecuteScalar() ?? throw new KeyNotFoundException(id);
        return (OperationStage)Convert.ToInt32(r);
    }
    public void Transition(string id, OperationStage expected, OperationStage next)
    {
        // The pair is checked against OperationRules before any database access.
        if (!OperationRules.CanTransition(expected, next)) throw new InvalidOperationException("Invalid operation transition.");
        using var tx = connection.BeginTransaction(); UpdateStage(tx,id,expected,next); tx.Commit();
    }
    /// <summary>
    /// The WHERE stage=$expected clause makes this a compare-and-set. For example, if expected is
    /// Swapped but the row already says Committed, zero rows change and the throw aborts the
    /// caller's whole transaction, event included. This method itself does not consult
    /// OperationRules.
    /// </summary>
    private void UpdateStage(SqliteTransaction tx, string id, OperationStage expected, OperationStage next)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction=tx;
        cmd.CommandText = "UPDATE operations SET stage=$next,updated_utc=$utc WHERE id=$id AND stage=$expected";
        cmd.Parameters.AddWithValue("$id", id); cmd.Parameters.AddWithValue("$next", (int)next);
        cmd.Parameters.AddWithValue("$expected", (int)expected); cmd.Parameters.AddWithValue("$utc", DateTimeOffset.UtcNow.ToString("O"));
        if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("Operation changed or missing.");
        AddEvent(tx,id,next);
    }
    /// <summary>
    /// Installation provenance is refused here and accepted only through CommitInstalledFiles. A
    /// duplicate target and path violates the ownership primary key.
    /// </summary>
    public void RecordBorrowedFile(OwnedFile file) { if (file.Provenance==FileProvenance.Installation) throw new InvalidOperationException("Cannot claim borrowed content."); using var tx=connection.BeginTransaction(); InsertFile(tx,file); tx.Commit(); }
    public void CommitInstalledFiles(string operationId, IReadOnlyList<OwnedFile> files)
    {
        // An empty batch is rejected before any transaction opens.
        if (files.Count == 0) throw new ArgumentException("No files.");
        using var tx = connection.BeginTransaction();
        string target, package;
        using (var q = connection.CreateCommand())
        {
            q.Transaction = tx;
            q.CommandText = "SELECT target_id,package_id FROM operations WHERE id=$id";
            q.Parameters.AddWithValue("$id",operationId); using var r = q.ExecuteReader(); if(!r.Read()) throw new KeyNotFoundException(operationId);
            target=r.GetString(0); package=r.GetString(1);
        }
        foreach(var file in files)
        {
            // Every file must carry this operation's id, target and package, and Installation
            // provenance. One mismatch rejects the whole batch before commit.
            if(file.InstallOperationId!=operationId || file.TargetId!=target || file.PackageId!=package || file.Provenance!=FileProvenance.Installation)
                throw new InvalidOperationException("Mismatched installation evidence.");
            InsertFile(tx,file);
        }
        // The operation must currently be Swapped. Otherwise the throw rolls back the ownership
        // rows inserted above, so the files and the Committed stage land together or not at all.
        UpdateStage(tx,operationId,OperationStage.Swapped,OperationStage.Committed);
        tx.Commit();
    }
    private void InsertFile(SqliteTransaction tx,OwnedFile file)
    {
        using var cmd=connection.CreateCommand();
        cmd.Transaction=tx;
        // Values map by position onto the ownership column order.
        cmd.CommandText="INSERT INTO ownership VALUES($target,$path,$package,$origin,$provenance,$hash,$operation)";
        cmd.Parameters.AddWithValue("$target",file.TargetId); cmd.Parameters.AddWithValue("$path",file.RelativePath);
        cmd.Parameters.AddWithValue("$package",file.PackageId); cmd.Parameters.AddWithValue("$origin",(int)file.Origin);
        cmd.Parameters.AddWithValue("$provenance",(int)file.Provenance); cmd.Parameters.AddWithValue("$hash",file.Sha256);
        // A missing operation id is stored as SQL NULL.
        cmd.Parameters.AddWithValue("$operation",(object?)file.InstallOperationId ?? DBNull.Value); cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// The relative path is normalized before lookup. The method returns null when no ownership row
    /// exists.
    /// </summary>
    public FileProvenance? Provenance(string target,string path) { using var c=connection.CreateCommand(); c.CommandText="SELECT provenance FROM ownership WHERE target_id=$target AND relative_path=$path"; c.Parameters.AddWithValue("$target",target); c.Parameters.AddWithValue("$path",ContentPath.Normalize(path)); object? v=c.ExecuteScalar(); return v is null?null:(FileProvenance)Convert.ToInt32(v); }
    public IReadOnlyList<string> RecoverInterruptedCommits()
    {
        var recovered=new List<string>();
        // The inner using closes the reader before the updates run. Each operation left at Swapped
        // moves to RollbackRequired in one transaction, and their ids are returned; when there are
        // none, the list is empty.
        using var tx=connection.BeginTransaction(); using (var q=connection.CreateCommand()) { q.Transaction=tx; q.CommandText="SELECT id FROM operations WHERE stage=$stage"; q.Parameters.AddWithValue("$stage",(int)OperationStage.Swapped); using var r=q.ExecuteReader(); while(r.Read()) recovered.Add(r.GetString(0)); } foreach(var id in recovered) UpdateStage(tx,id,OperationStage.Swapped,OperationStage.RollbackRequired); tx.Commit(); return recovered;
    }
    /// <summary>
    /// Returns null for an unregistered path, true for enabled=1 and false otherwise, after the
    /// same canonicalization as ConfirmMapping.
    /// </summary>
    public bool? IsManaged(string path)
    {
        using var c=connection.CreateCommand();
        c.CommandText="SELECT enabled FROM targets WHERE path=@path";
        c.Parameters.AddWithValue("@path", Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar));
        object? v=c.ExecuteScalar();
        return v is null ? null : Convert.ToInt32(v)==1;
    }
    /// <summary>
    /// SQLite counts rows matched by the WHERE clause, so setting the value it already has still
    /// counts as one row. Only an unknown path throws.
    /// </summary>
    public void SetManaged(string path,bool enabled) { using var c=connection.CreateCommand(); c.CommandText="UPDATE targets SET enabled=@enabled WHERE path=@path"; c.Parameters.AddWithValue("@enabled",enabled?1:0); c.Parameters.AddWithValue("@path",Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar)); if(c.ExecuteNonQuery()!=1) throw new InvalidOperationException("Target is not confirmed"); }
    public IReadOnlyList<DcsCandidate> GetTargets(bool onlyManaged=false)
    {
        var result=new List<DcsCandidate>();
        // With @only=0 the OR matches every row; with 1 only enabled rows are returned. Rows come
        // back sorted by path.
        using var c=connection.CreateCommand(); c.CommandText="SELECT path,kind,enabled FROM targets WHERE (@only=0 OR enabled=1) ORDER BY path"; c.Parameters.AddWithValue("@only",onlyManaged?1:0);
        // Kind text that no longer parses raises InvalidDataException rather than being skipped.
        // The status label is chosen from enabled.
        using var r=c.ExecuteReader(); while(r.Read()){ if(!Enum.TryParse<DcsPathKind>(r.GetString(1),out var kind)) throw new InvalidDataException("Invalid target kind."); result.Add(new DcsCandidate(r.GetString(0),kind,r.GetInt32(2)==1?"Verwaltet":"Verwaltung deaktiviert",true)); } return result;
    }
    /// <summary>
    /// The disposed flag makes repeat calls no-ops. The connection closes first, then the ledger
    /// records evidence from the still-open pin, and finally releases the pins even if recording
    /// throws.
    /// </summary>
    public void Dispose() { if(disposed) return; disposed=true; try { connection.Dispose(); var parent=Path.GetDirectoryName(databasePath)!; var ledger=new LocalFileLedger(parent); ledger.Record(Path.GetFileName(databasePath),LocalFileLedger.Evidence(databasePin)); } finally { databasePin?.Dispose(); databaseParents?.Dispose(); } }
    /// <summary>
    /// Must equal Migrations.Length; version v runs Migrations[v-1].
    /// </summary>
    public const int CurrentSchemaVersion = 3;
    /// <summary>
    /// Version 2 adds enabled with default 1, so rows that already exist become managed. Editing an
    /// existing entry changes the reference schema that existing databases are compared against.
    /// </summary>
    private static readonly string[] Migrations = {
        "CREATE TABLE targets(id TEXT PRIMARY KEY, path TEXT NOT NULL COLLATE NOCASE UNIQUE, kind TEXT NOT NULL);\r\nCREATE TABLE operations(id TEXT PRIMARY KEY, target_id TEXT NOT NULL REFERENCES targets(id), package_id TEXT NOT NULL, stage INTEGER NOT NULL, updated_utc TEXT NOT NULL);\r\nCREATE TABLE ownership(target_id TEXT NOT NULL REFERENCES targets(id), relative_path TEXT NOT NULL COLLATE NOCASE, package_id TEXT NOT NULL, origin INTEGER NOT NULL, provenance INTEGER NOT NULL, sha256 TEXT NOT NULL, install_operation_id TEXT REFERENCES operations(id), PRIMARY KEY(target_id,relative_path));\r\nCREATE TABLE operation_events(sequence INTEGER PRIMARY KEY AUTOINCREMENT, operation_id TEXT NOT NULL REFERENCES operations(id), stage INTEGER NOT NULL, utc TEXT NOT NULL);",
        "ALTER TABLE targets ADD COLUMN enabled INTEGER NOT NULL DEFAULT 1;" ,
        "CREATE TABLE content_withdrawals(operation TEXT PRIMARY KEY, binding TEXT NOT NULL);"};

    /// <summary>
    /// Reads the schema version without migrating. immutable=1 tells SQLite the file cannot change,
    /// so it skips locking and ignores journals; the sidecars are therefore required to be absent
    /// both before and after the read.
    /// </summary>
    public static int InspectSchemaReadOnly(string path)
    {
        path=Path.GetFullPath(path);
        using var pin=NativeFiles.PinAncestors(Path.GetDirectoryName(path)!,true);
        SafePaths.EnsureNoReparsePoints(path);
        using var database=ReadOnlyFilePin.Open(path);
        if (NativeFiles.Info(database.SafeFileHandle).Links!=1 ||
            !new LocalFileLedger(Path.GetDirectoryName(path)!).Owns(database.SafeFileHandle)) throw new IOException("Unproven database identity");
        RequireNoSidecars(path);
        var uri=new Uri(path).AbsoluteUri+"?immutable=1";
        using var db=new SqliteConnection(new SqliteConnectionStringBuilder { DataSource=uri, Mode=SqliteOpenMode.ReadOnly, Pooling=false }.ToString());
        db.Open();
        using var c=db.CreateCommand();
        // query_only blocks writes through this connection.
        c.CommandText="PRAGMA query_only=ON; PRAGMA trusted_schema=OFF;"; c.ExecuteNonQuery();
        c.CommandText="PRAGMA user_version"; int current=Convert.ToInt32(c.ExecuteScalar()); RequireSchema(db,null,current);
        // quick_check must return exactly one row reading "ok". Any extra row means an error
        // report.
        c.CommandText="PRAGMA quick_check"; using var quick=c.ExecuteReader(); if(!quick.Read() || quick.GetString(0)!="ok" || quick.Read()) throw new IOException("Invalid database content");
        RequireNoSidecars(path);
        return current;
    }
    /// <summary>
    /// Each of the -wal, -shm and -journal names is checked as both a file and a directory.
    /// </summary>
    private static void RequireNoSidecars(string path){ foreach(var suffix in new[]{"-wal","-shm","-journal"}) if(File.Exists(path+suffix)||Directory.Exists(path+suffix)) throw new IOException("Database recovery must precede inspection"); }
    private void EnsureCompatibleSchema(Action<string> checkpoint)
    {
        // deferred:false begins an immediate transaction, which takes the write lock before
        // user_version is read, so no other connection can migrate between the read and the
        // writes.
        using var tx=connection.BeginTransaction(deferred:false);
        int current;
        using(var c=connection.CreateCommand()){c.Transaction=tx;c.CommandText="PRAGMA user_version";current=Convert.ToInt32(c.ExecuteScalar());}
        // The current structure is validated before migrating, so a mismatched database stays
        // unchanged.
        RequireSchema(connection,tx,current);
        checkpoint?.Invoke("SchemaValidated");
        // For example, version 1 applies steps 2 and 3; version 3 skips the loop. user_version is
        // written inside the transaction, so a failure rolls it back too.
        for(int v=current+1;v<=CurrentSchemaVersion;v++){ApplySchema(connection,tx,v);checkpoint?.Invoke("SchemaStep:"+v);}
        RequireSchema(connection,tx,CurrentSchemaVersion);
        checkpoint?.Invoke("SchemaBeforeCommit"); tx.Commit(); checkpoint?.Invoke("SchemaCommitted");
    }
    internal List<WithdrawalRegistryTarget> CaptureWithdrawalTargets(IEnumerable<string> paths)
    {
        // ToList forces every lazy Select read to run inside the transaction, giving a consistent
        // snapshot. An unregistered path throws and rolls back.
        using var tx=connection.BeginTransaction(); var targets=paths.Select(p=>ReadWithdrawalTarget(tx,p)).ToList(); tx.Commit(); return targets;
    }
    private WithdrawalRegistryTarget ReadWithdrawalTarget(SqliteTransaction tx,string path)
    {
        using var c=connection.CreateCommand(); c.Transaction=tx; c.CommandText="SELECT id,path,kind,enabled FROM targets WHERE path=$path"; c.Parameters.AddWithValue("$path",path);
        using var r=c.ExecuteReader(); if(!r.Read()) throw new IOException("Withdrawal target is not registered");
        var target=new WithdrawalRegistryTarget{Id=r.GetString(0),Path=r.GetString(1),Kind=r.GetString(2),Enabled=r.GetInt32(3)};
        // TryParse accepts numeric text such as "7", so IsDefined rejects undefined values.
        // enabled must be exactly 0 or 1.
        if(!Enum.TryParse<DcsPathKind>(target.Kind,out var kind) || !Enum.IsDefined(kind) || target.Enabled!=0 && target.Enabled!=1) throw new IOException("Invalid withdrawal target registry");
        return target;
    }
    internal void CompleteContentWithdrawal(string operation,string binding,List<WithdrawalRegistryTarget> targets,Action<string> checkpoint)
    {
        AdministrationRules.Hash(operation); AdministrationRules.Hash(binding);
        using var tx=connection.BeginTransaction();
        // A receipt already recorded for this operation makes the call idempotent when its binding
        // matches, and throws when it differs.
        using(var r=connection.CreateCommand()){r.Transaction=tx;r.CommandText="SELECT binding FROM content_withdrawals WHERE operation=$id";r.Parameters.AddWithValue("$id",operation);var reported=r.ExecuteScalar();if(reported!=null){if((string)reported!=binding)throw new IOException("Registry withdrawal receipt differs");tx.Commit();return;}}
        foreach(var target in targets)
        {
            var current=ReadWithdrawalTarget(tx,target.Path);
            // The whole record (id, path, kind and enabled) is compared through the hash of its
            // encoding, so any change since capture aborts.
            if(Wire.Hash(Wire.Encode(current))!=Wire.Hash(Wire.Encode(target))) throw new IOException("Registry changed since withdrawal preparation");
        }
        // Each update must match id and path on exactly one row. The checkpoint receives the
        // target's index after each one.
        for(var i=0;i<targets.Count;i++){using var c=connection.CreateCommand();c.Transaction=tx;c.CommandText="UPDATE targets SET enabled=0 WHERE id=$id AND path=$path";c.Parameters.AddWithValue("$id",targets[i].Id);c.Parameters.AddWithValue("$path",targets[i].Path);if(c.ExecuteNonQuery()!=1)throw new IOException("Withdrawal target changed");checkpoint?.Invoke("ContentRegistryTarget:"+i);}
        using(var c=connection.CreateCommand()){c.Transaction=tx;c.CommandText="INSERT INTO content_withdrawals(operation,binding) VALUES($id,$binding)";c.Parameters.AddWithValue("$id",operation);c.Parameters.AddWithValue("$binding",binding);c.ExecuteNonQuery();}
        checkpoint?.Invoke("ContentRegistryBeforeCommit");
        tx.Commit();
        checkpoint?.Invoke("ContentRegistryCommitted");
    }
    private static void RequireSchema(SqliteConnection db,SqliteTransaction? tx,int version)
    {
        // Versions outside 0 to CurrentSchemaVersion are rejected, including databases written by
        // a newer schema.
        if(version<0||version>CurrentSchemaVersion) throw new IOException("Unsupported OPS database version; a compatible application is required.");
        // The schema rows must equal the reference for that version in order, compared ordinally.
        // A fresh empty file at version 0 matches the empty in-memory schema.
        if(!ReadSchema(db,tx).SequenceEqual(KnownSchemas.Value[version],StringComparer.Ordinal))
            throw new IOException("OPS database structure does not match its version; existing data preserved.");
    }
    private static void ApplySchema(SqliteConnection db,SqliteTransaction? tx,int version)
    {
        using var c=db.CreateCommand(); c.Transaction=tx; c.CommandText=Migrations[version-1]+" PRAGMA user_version="+version+";"; c.ExecuteNonQuery();
    }
    private static string[] ReadSchema(SqliteConnection db,SqliteTransaction? tx)
    {
        var result=new List<string>(); using var c=db.CreateCommand(); c.Transaction=tx;
        // Sorting by type and name gives a stable order. Objects such as automatic indexes have
        // NULL sql, which coalesces to an empty string.
        c.CommandText="SELECT type,name,tbl_name,coalesce(sql,'') FROM sqlite_schema ORDER BY type,name";
        using var r=c.ExecuteReader();
        while(r.Read()) result.Add(r.GetString(0)+"|"+r.GetString(1)+"|"+r.GetString(2)+"|"+new string(r.GetString(3).Where(ch=>!char.IsWhiteSpace(ch)).ToArray()));
        return result.ToArray();
    }
    /// <summary>
    /// Built once per process, on first use.
    /// </summary>
    private static readonly Lazy<string[][]> KnownSchemas=new(BuildKnownSchemas);
    private static string[][] BuildKnownSchemas(){
        // Index 0 holds the empty schema, and index v holds the schema after migration v.
        var result=new string[CurrentSchemaVersion+1][];
        using var db=new SqliteConnection("Data Source=:memory:;Pooling=False"); db.Open();
        result[0]=ReadSchema(db,null);
        for(var v=1;v<=CurrentSchemaVersion;v++){ApplySchema(db,null,v);result[v]=ReadSchema(db,null);}
        return result;
    }
    private readonly SqliteConnection connection;
    private readonly string databasePath;
    private IDisposable? databaseParents;
    private FileStream? databasePin;
    private bool disposed;
}
