/*
 * Keeps a SQLite index of registered root folders and their documents, and answers multi-term
 * searches over it. Initialize creates the schema and runs two one-time migrations, and every
 * later call opens its own pooled connection through Open, which also registers the custom SQL
 * function that search relies on. Search turns the query into normalized keys, builds one SQL
 * candidate set per key, and counts how many distinct keys each document matched. It then fetches
 * a wide ordered slice, re-ranks it in memory by proximity, and pages the result. AddRoot and
 * GetFileForOpening both use IsWithin so that roots never overlap and opened files stay inside
 * their root.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Seeker;

public sealed class SearchStore
{
    /// <summary>
    /// Results per page, used both for SQL paging and for the in-memory Skip/Take.
    /// </summary>
    private const int PageSize = 20;
    // When results are sparse, look this wide before falling back to paging.
    // Candidates are ranked purely from indexed name/path/content columns.
    private const int ProximityCandidateLimit = 800;
    /// <summary>
    /// The database lives in the application's base directory, which AddRoot refuses to register as
    /// a root.
    /// </summary>
    private readonly string _dbPath;
    private readonly string _dataDirectory;
    private readonly string _connectionString;

    public SearchStore()
    {
        _dataDirectory = AppContext.BaseDirectory;
        _dbPath = Path.Combine(_dataDirectory, "index.sqlite");

        _connectionString = new SqliteConnectionStringBuilder {
            DataSource = _dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true,
            DefaultTimeout = 30
        }.ToString();
    }

    public string DatabasePath => _dbPath;

    /// <summary>
    /// Must run before any other member, because the migrations expect the documents and roots
    /// tables that the first batch creates.
    /// </summary>
    public void Initialize()
    {
        Directory.CreateDirectory(_dataDirectory);
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
CREATE TABLE IF NOT EXISTS roots (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  path TEXT NOT NULL UNIQUE COLLATE NOCASE,
  created_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS documents (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  root_id INTEGER NOT NULL,
  path TEXT NOT NULL UNIQUE COLLATE NOCASE,
  name TEXT NOT NULL,
  extension TEXT NOT NULL,
  size_bytes INTEGER NOT NULL,
  modified_ticks INTEGER NOT NULL,
  content TEXT NOT NULL DEFAULT '',
  summary TEXT NOT NULL DEFAULT '',
  extraction_status TEXT NOT NULL,
  indexed_utc TEXT NOT NULL,
  seen_scan TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_documents_root ON documents(root_id);
CREATE INDEX IF NOT EXISTS idx_documents_ext ON documents(extension);
-- The normalized FTS index and triggers are initialized by
-- EnsureNormalizedIndex, including migration from legacy schemas.";
        cmd.ExecuteNonQuery();
        // Runs after the base schema exists, since it alters and reads the documents table.
        EnsureNormalizedIndex(conn);
        EnsureRootIndexState(conn);
    }

    /// <summary>
    /// Adds roots.indexed_utc when it is missing and backfills it from created_utc, so roots that
    /// already existed report as indexed while roots added later start as NULL.
    /// </summary>
    private static void EnsureRootIndexState(SqliteConnection conn)
    {
        using (var check = conn.CreateCommand())
        {
            check.CommandText = "PRAGMA table_info(roots);";
            using var r = check.ExecuteReader();
            while (r.Read()) if (r.GetString(1) == "indexed_utc") return;
        }
        using var transaction = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
            ALTER TABLE roots ADD COLUMN indexed_utc TEXT NULL;
            UPDATE roots SET indexed_utc=created_utc;
            """;
        cmd.ExecuteNonQuery();
        transaction.Commit();
    }

    // Existing databases do not have normalized columns. Add them and build a
    // separate derived FTS table plus triggers, while leaving documents.content
    // as the display/original extracted text. User version 2 is the marker that
    // this migration has completed.
    private static void EnsureNormalizedIndex(SqliteConnection conn)
    {
        // user_version 2 is set only by the final batch below, so a migration that failed part way
        // is retried on the next start.
        using (var version = conn.CreateCommand()) {
            version.CommandText = "PRAGMA user_version;";
            if (Convert.ToInt32(version.ExecuteScalar(), CultureInfo.InvariantCulture) >= 2) return;
        }
        using var transaction = conn.BeginTransaction();
        // Each key column is added only if it is absent, so a rerun after a partial failure does
        // not fail on a duplicate column.
        foreach (var col in new[] { "name_key", "path_key", "content_key" }) {
            using var check = conn.CreateCommand();
            check.Transaction = transaction;
            check.CommandText = "PRAGMA table_info(documents);";
            var exists = false;
            using (var r = check.ExecuteReader()) while (r.Read()) if (r.GetString(1) == col) exists = true;
            if (!exists) { using var add=conn.CreateCommand(); add.Transaction=transaction; add.CommandText="ALTER TABLE documents ADD COLUMN "+col+" TEXT NOT NULL DEFAULT '';"; add.ExecuteNonQuery(); }
        }
        // Populate in small batches.
        for (long after = 0;;)
        {
            // Buffered fully before updating, so the reader is closed before the UPDATE runs on
            // the same connection.
            var batch = new List<(long id, string name, string path, string content)>();
            using (var select = conn.CreateCommand()) {
                select.Transaction = transaction;
                select.CommandText = "SELECT id,name,path,content FROM documents WHERE id>@after ORDER BY id LIMIT 64;";
                select.Parameters.AddWithValue("@after", after);
                using var r = select.ExecuteReader();
                while (r.Read()) batch.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3)));
            }
            if (batch.Count == 0) break;
            using var upd = conn.CreateCommand();
            upd.Transaction = transaction;
            upd.CommandText = "UPDATE documents SET name_key=@name,path_key=@path,content_key=@content WHERE id=@id;";
            var pid = upd.Parameters.Add("@id", SqliteType.Integer);
            var pname = upd.Parameters.Add("@name", SqliteType.Text);
            var ppath = upd.Parameters.Add("@path", SqliteType.Text);
            var pcontent = upd.Parameters.Add("@content", SqliteType.Text);
            foreach (var d in batch) {
                pid.Value=d.id; pname.Value=SearchText.Normalize(d.name);
                ppath.Value=SearchText.Normalize(d.path); pcontent.Value=SearchText.Normalize(d.content);
                upd.ExecuteNonQuery(); after=d.id;
            }
        }
        using var cmd = conn.CreateCommand();
        cmd.Transaction = transaction;
        // The FTS table uses external content, so 'rebuild' fills it from the key columns just
        // populated, and the triggers then keep it in step. The delete commands pass the old key
        // values, which an external-content FTS5 table needs to remove the right tokens. The
        // update trigger fires only when a key column changes.
        cmd.CommandText = @"CREATE VIRTUAL TABLE IF NOT EXISTS documents_search_fts USING fts5(
    name_key,path_key,content_key,
    content='documents',content_rowid='id',
    tokenize='trigram',detail='full'
);
INSERT INTO documents_search_fts(documents_search_fts) VALUES('rebuild');
CREATE TRIGGER IF NOT EXISTS documents_search_ai AFTER INSERT ON documents BEGIN
    INSERT INTO documents_search_fts(rowid,name_key,path_key,content_key)
    VALUES(new.id,new.name_key,new.path_key,new.content_key);
END;
CREATE TRIGGER IF NOT EXISTS documents_search_ad AFTER DELETE ON documents BEGIN
    INSERT INTO documents_search_fts(documents_search_fts,rowid,name_key,path_key,content_key)
    VALUES('delete',old.id,old.name_key,old.path_key,old.content_key);
END;
CREATE TRIGGER IF NOT EXISTS documents_search_au AFTER UPDATE OF name_key,path_key,content_key ON documents BEGIN
    INSERT INTO documents_search_fts(documents_search_fts,rowid,name_key,path_key,content_key)
    VALUES('delete',old.id,old.name_key,old.path_key,old.content_key);
    INSERT INTO documents_search_fts(rowid,name_key,path_key,content_key)
    VALUES(new.id,new.name_key,new.path_key,new.content_key);
END;
-- Remove the old raw-text index once the replacement exists.
DROP TRIGGER IF EXISTS documents_ai;
DROP TRIGGER IF EXISTS documents_ad;
DROP TRIGGER IF EXISTS documents_au;
DROP TABLE IF EXISTS documents_fts;
PRAGMA user_version=2;";
        cmd.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Every connection that runs Search SQL must come from here, because seeker_has_condition is
    /// registered per connection and the numeric-term filter calls it.
    /// </summary>
    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        connection.CreateFunction<string, string, bool>(
            "seeker_has_condition",
            static (haystack, needle) => SearchRanking.HasCondition(haystack, needle),
            isDeterministic: true);
        return connection;
    }

    /// <summary>
    /// Returns every root with its document count; the LEFT JOIN keeps roots with no documents at a
    /// count of 0, and the IS NOT NULL test yields 0 or 1, read as a flag.
    /// </summary>
    public IReadOnlyList<FolderRecord> GetRoots()
    {
        var result = new List<FolderRecord>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT r.id,r.path,COUNT(d.id),r.indexed_utc IS NOT NULL
  FROM roots r LEFT JOIN documents d ON d.root_id=r.id
 GROUP BY r.id ORDER BY r.id;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) result.Add(new(r.GetInt32(0), r.GetString(1), r.GetInt64(2), r.GetInt64(3) != 0));
        return result;
    }

    /// <summary>
    /// Accepts only a fully qualified, existing directory that is not a bare local drive root, not
    /// inside the application directory, and neither inside nor containing an already registered
    /// root.
    /// </summary>
    public FolderRecord AddRoot(string input)
    {
        string path;
        try
        {
            if (!Path.IsPathFullyQualified(input.Trim()))
                throw new ArgumentException("絶対パスを指定してください。");
            // The stored form has no trailing separator, so C:\Docs\ and C:\Docs become the same
            // path.
            path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(input.Trim()));
        }
        catch (Exception)
        {
            // Any failure in the block above, including the not-fully-qualified check, is reported
            // with this one message.
            throw new ArgumentException("有効な絶対パスを指定してください。");
        }
        if (!Path.IsPathFullyQualified(path) || !Directory.Exists(path))
            throw new IOException("指定されたフォルダが存在しないか、読み取れません。");
        // A path equal to its own root, such as C:\, is rejected; UNC paths starting with \\ skip
        // this check.
        if (Path.GetPathRoot(path)?.Equals(path, StringComparison.OrdinalIgnoreCase) == true && !path.StartsWith(@"\\", StringComparison.Ordinal))
            throw new ArgumentException("ドライブ全体の登録はMVPでは禁止しています。サブフォルダを指定してください。");
        if (IsWithin(path, _dataDirectory))
            throw new ArgumentException("Seeker本体のフォルダを検索対象にはできません。");
        using var conn = Open();
        using (var existing = conn.CreateCommand()) {
            existing.CommandText = "SELECT path FROM roots;";
            using var r = existing.ExecuteReader();
            // IsWithin in both directions also catches an exact duplicate: C:\Docs is rejected
            // when C:\Docs\Sub or C:\ is already registered, and the reverse.
            while (r.Read()) { var old = r.GetString(0); if (IsWithin(path,old) || IsWithin(old,path)) throw new ArgumentException("既に登録されたフォルダと重複します: "+old); }
        }
        using (var cmd = conn.CreateCommand()) {
            cmd.CommandText="INSERT INTO roots(path, created_utc) VALUES(@path,@utc); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@path",path);
            cmd.Parameters.AddWithValue("@utc",DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            // A new root starts with zero documents and not indexed, matching the NULL indexed_utc
            // it is inserted with.
            return new(Convert.ToInt32(cmd.ExecuteScalar(),CultureInfo.InvariantCulture),path,0,false);
        }
    }

    public bool RemoveRoot(int id)
    {
        using var conn = Open();
        using var transaction = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = transaction;
        // Documents are deleted first, inside the same transaction, so no document is left
        // pointing at a removed root.
        cmd.CommandText = "DELETE FROM documents WHERE root_id=@id; DELETE FROM roots WHERE id=@id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
        using var changes = conn.CreateCommand();
        changes.Transaction = transaction;
        // changes() reports only the most recent statement, the roots DELETE, so the method
        // returns true only when that root row existed.
        changes.CommandText = "SELECT changes();";
        var changed = Convert.ToInt32(changes.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
        transaction.Commit();
        return changed;
    }

    public StoreStatistics GetStatistics()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Returns, in order, the number of all documents, those with extracted text, those with
        // empty content, and the number of roots.
        cmd.CommandText = @"SELECT (SELECT COUNT(*) FROM documents),
       (SELECT COUNT(*) FROM documents WHERE length(content)>0),
       (SELECT COUNT(*) FROM documents WHERE length(content)=0),
       (SELECT COUNT(*) FROM roots);";
        using var r = cmd.ExecuteReader(); r.Read();
        return new(r.GetInt64(0),r.GetInt64(1),r.GetInt64(2),r.GetInt32(3));
    }

    /// <summary>
    /// The stored size and last-write ticks of a root's documents, keyed by path with the same
    /// case-insensitive comparison as the path column, so a pass can tell unchanged files.
    /// </summary>
    public Dictionary<string, (long Size, long ModifiedTicks)> GetDocuments(int rootId)
    {
        var result = new Dictionary<string, (long Size, long ModifiedTicks)>(StringComparer.OrdinalIgnoreCase);
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT path,size_bytes,modified_ticks FROM documents WHERE root_id=@root;";
        cmd.Parameters.AddWithValue("@root", rootId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) result[r.GetString(0)] = (r.GetInt64(1), r.GetInt64(2));
        return result;
    }

    /// <summary>
    /// Inserts or updates one document with its normalized keys; the FTS triggers follow the key
    /// columns. seen_scan marks it as seen by the pass named by scan.
    /// </summary>
    public void SaveDocument(int rootId, string path, long size, long modifiedTicks, ExtractionResult extracted, string scan)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO documents(root_id,path,name,extension,size_bytes,modified_ticks,content,summary,
  extraction_status,indexed_utc,seen_scan,name_key,path_key,content_key)
VALUES(@root,@path,@name,@ext,@size,@ticks,@content,@summary,@status,@utc,@scan,@nameKey,@pathKey,@contentKey)
ON CONFLICT(path) DO UPDATE SET root_id=excluded.root_id,path=excluded.path,name=excluded.name,
  extension=excluded.extension,size_bytes=excluded.size_bytes,modified_ticks=excluded.modified_ticks,
  content=excluded.content,summary=excluded.summary,extraction_status=excluded.extraction_status,
  indexed_utc=excluded.indexed_utc,seen_scan=excluded.seen_scan,name_key=excluded.name_key,
  path_key=excluded.path_key,content_key=excluded.content_key;";
        var name = Path.GetFileName(path);
        cmd.Parameters.AddWithValue("@root", rootId);
        cmd.Parameters.AddWithValue("@path", path);
        cmd.Parameters.AddWithValue("@name", name);
        cmd.Parameters.AddWithValue("@ext", Path.GetExtension(path).ToLowerInvariant());
        cmd.Parameters.AddWithValue("@size", size);
        cmd.Parameters.AddWithValue("@ticks", modifiedTicks);
        cmd.Parameters.AddWithValue("@content", extracted.Text);
        cmd.Parameters.AddWithValue("@summary", extracted.Summary);
        cmd.Parameters.AddWithValue("@status", extracted.Status);
        cmd.Parameters.AddWithValue("@utc", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@scan", scan);
        cmd.Parameters.AddWithValue("@nameKey", SearchText.Normalize(name));
        cmd.Parameters.AddWithValue("@pathKey", SearchText.Normalize(path));
        cmd.Parameters.AddWithValue("@contentKey", SearchText.Normalize(extracted.Text));
        cmd.ExecuteNonQuery();
    }

    /// <summary>Keeps an unchanged document by marking it as seen by the pass named by scan.</summary>
    public void MarkSeen(string path, string scan)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE documents SET seen_scan=@scan WHERE path=@path;";
        cmd.Parameters.AddWithValue("@scan", scan);
        cmd.Parameters.AddWithValue("@path", path);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes the root's documents that the pass named by scan did not see, whose files are gone,
    /// and returns how many there were.
    /// </summary>
    public int DeleteUnseen(int rootId, string scan)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM documents WHERE root_id=@root AND seen_scan<>@scan;";
        cmd.Parameters.AddWithValue("@root", rootId);
        cmd.Parameters.AddWithValue("@scan", scan);
        return cmd.ExecuteNonQuery();
    }

    public void MarkIndexed(int rootId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE roots SET indexed_utc=@utc WHERE id=@root;";
        cmd.Parameters.AddWithValue("@utc", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@root", rootId);
        cmd.ExecuteNonQuery();
    }

    public SearchPage Search(string query, string extension, int page,
                             int? matchFilter = null, SearchQueryMode mode = SearchQueryMode.Auto)
    {
        var sw=System.Diagnostics.Stopwatch.StartNew();
        var parsed=SearchQueryParser.Parse(query,mode);
        var keys=parsed.Select(SearchText.Normalize).ToArray();
        // A query that parses to no keys returns an empty page without touching the database.
        if (keys.Length==0) return new(Array.Empty<SearchHit>(),0,page,PageSize,0,parsed,Array.Empty<MatchGroup>(),matchFilter);
        var ext=string.IsNullOrWhiteSpace(extension)?"":extension.Trim().ToLowerInvariant();
        // An extension longer than 10 characters, or containing anything other than ASCII letters,
        // digits or dots, is dropped, so the search runs unfiltered instead of failing.
        if (ext.Length>10||ext.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='.')) ext="";

        // Each term contributes its candidate documents; the ranked CTE counts
        // how many distinct terms every document matched.
        var terms=new List<string>(keys.Length);
        for (int i=0;i<keys.Length;i++) {
            // Keys of 3 or more runes use the trigram FTS table, which cannot match shorter
            // strings; 1 and 2 rune keys fall back to a LIKE scan of the three key columns.
            var table=RuneLength(keys[i])>=3 ? "documents_search_fts" : "documents";
            var term=RuneLength(keys[i])>=3 ?
                $"SELECT rowid AS doc_id,{i} AS term_id FROM {table} " +
                $"WHERE {table} MATCH @term{i}" :
                // LIKE stays substring-based for Japanese; ESCAPE makes its % and
                // _ wildcards inert.
                $"SELECT id AS doc_id,{i} AS term_id FROM {table} " +
                $"WHERE (name_key LIKE @term{i} ESCAPE '\\' OR path_key LIKE @term{i} ESCAPE '\\' OR content_key LIKE @term{i} ESCAPE '\\')";
            // For a trigram key containing a digit, the FTS hit is kept only if
            // seeker_has_condition also accepts at least one normalized column of that document.
            if (RuneLength(keys[i])>=3 && Regex.IsMatch(keys[i],@"\d+(?:\.\d+)?"))
                // Terms containing numbers must also satisfy the condition check
                // on the normalized columns.
                term+=" AND EXISTS (SELECT 1 FROM documents d " +
                      $"WHERE d.id={table}.rowid AND (" +
                      $"seeker_has_condition(d.name_key,@key{i}) OR " +
                      $"seeker_has_condition(d.path_key,@key{i}) OR " +
                      $"seeker_has_condition(d.content_key,@key{i})))";
            terms.Add(term);
        }
        // COUNT(DISTINCT term_id) gives the matched count: with keys 0, 1 and 2, a document found
        // by keys 0 and 2 gets matched=2, even if a LIKE term reaches it through several columns.
        var hits="WITH hits AS ("+string.Join(" UNION ALL ",terms)+"), ranked AS ("+
                 "SELECT doc_id,COUNT(DISTINCT term_id) AS matched FROM hits GROUP BY doc_id) ";
        var extFilter=ext.Length>0 ? " WHERE d.extension=@ext" : "";
        var join=" FROM ranked r JOIN documents d ON d.id=r.doc_id";
        var matchExt=ext.Length>0 ? " WHERE d.extension=@ext AND r.matched=@match" : " WHERE r.matched=@match";

        using var conn=Open();
        // Number of files per count of matched terms.
        var distribution=new List<MatchGroup>();
        using (var cmd=conn.CreateCommand()) {
            // The distribution covers every matched count under the extension filter, but ignores
            // matchFilter, so the caller can show all groups while one is selected.
            cmd.CommandText=hits+"SELECT r.matched,COUNT(*)"+join+extFilter+" GROUP BY r.matched ORDER BY r.matched DESC;";
            BindTerms(cmd,keys,ext);
            using var r=cmd.ExecuteReader();
            while(r.Read()) distribution.Add(new(r.GetInt32(0),r.GetInt64(1)));
        }
        // total is the size of the selected group, or of all groups when no filter is given, and
        // it decides whether a fallback scan is needed.
        var total=matchFilter.HasValue? distribution.Where(g=>g.MatchedTerms==matchFilter.Value).Sum(g=>g.Files) : distribution.Sum(g=>g.Files);
        if (total==0) return new(Array.Empty<SearchHit>(),0,page,PageSize,sw.ElapsedMilliseconds,parsed,distribution,matchFilter);

        // SQL order is a coarse pre-ranking: more matched keys first, then whether the first key
        // appears in the name, then in the path, then by name and id. Only the first
        // ProximityCandidateLimit rows of this order are re-ranked below.
        string sql=hits+"SELECT d.id,d.name,d.path,d.extension,d.content,d.summary,\r\n"+
                   "       d.extraction_status,d.size_bytes,d.modified_ticks,r.matched,\r\n" +
                   "       d.name_key,d.path_key,d.content_key" +
                   join+(matchFilter.HasValue?matchExt:extFilter)+
                   "\nORDER BY r.matched DESC,\r\n         CASE WHEN d.name_key LIKE @priority ESCAPE '\\' THEN 0\r\n              WHEN d.path_key LIKE @priority ESCAPE '\\' THEN 1\r\n              ELSE 2 END,\r\n         d.name COLLATE NOCASE, d.id\r\nLIMIT @limit OFFSET @offset;";
        var candidates=new List<(SearchHit hit,SearchRanking.Rank rank)>();
        // Computed in long so a large page number cannot overflow; page 0 or a negative page
        // clamps to offset 0.
        var offset=Math.Max(0L,(page-1)*(long)PageSize);
        // Read a wider ordered slice, then rank it by proximity in C#.
        using (var cmd=conn.CreateCommand())
        {
            cmd.CommandText=sql; BindTerms(cmd,keys,ext);
            if (matchFilter.HasValue) cmd.Parameters.AddWithValue("@match",matchFilter.Value);
            cmd.Parameters.AddWithValue("@priority","%"+EscapeLike(keys[0])+"%");
            // Candidates are always read from the top of the SQL order, never from the page
            // offset, so the in-memory ranking sees the same slice for every page.
            cmd.Parameters.AddWithValue("@limit",ProximityCandidateLimit); cmd.Parameters.AddWithValue("@offset",0);
            using var r=cmd.ExecuteReader();
            while(r.Read()) candidates.Add(ReadRankedHit(r,parsed,keys));
        }

        // The in-memory order refines the SQL order: matched count, then shared conditions
        // descending, then smaller span, then field priority, then name and id as tie-breakers so
        // that paging stays stable.
        var items=candidates
            .OrderByDescending(t=>t.hit.MatchedTerms)
            .ThenByDescending(t=>t.rank.SharedConditions)
            .ThenBy(t=>t.rank.Span)
            .ThenBy(t=>t.rank.FieldPriority)
            .ThenBy(t=>t.hit.Name,StringComparer.OrdinalIgnoreCase)
            .ThenBy(t=>t.hit.Id)
            .ToArray()
            .Skip((int)Math.Min(offset,int.MaxValue))
            .Take(PageSize)
            .Select(t=>t.hit).ToList();
        // When the requested page lies beyond the ranked candidates, continue
        // in SQL order until the page is full.
        if (items.Count<PageSize && offset+items.Count<total) {
            // Continues from at least row 800, the end of the ranked slice. For example, with 1000
            // results and page 50, offset 980 skips all 800 candidates, so rows 980 to 999 come
            // straight from SQL order.
            var scanOffset=Math.Max(ProximityCandidateLimit,offset);
            using var cmd=conn.CreateCommand();
            cmd.CommandText=sql; BindTerms(cmd,keys,ext);
            if(matchFilter.HasValue) cmd.Parameters.AddWithValue("@match",matchFilter.Value);
            cmd.Parameters.AddWithValue("@priority","%"+EscapeLike(keys[0])+"%");
            cmd.Parameters.AddWithValue("@limit",PageSize-items.Count); cmd.Parameters.AddWithValue("@offset",scanOffset);
            using var r=cmd.ExecuteReader(); while(r.Read()) items.Add(ReadRankedHit(r,parsed,keys).Hit);
        }
        return new(items,total,page,PageSize,sw.ElapsedMilliseconds,parsed,distribution,matchFilter);
    }

    /// <summary>
    /// Column indexes follow the SELECT in Search: 0 id, 1 name, 2 path, 3 extension, 4 content, 5
    /// summary, 6 extraction status, 7 size, 8 modified ticks, 9 matched count, 10 to 12 the
    /// normalized keys.
    /// </summary>
    private static (SearchHit Hit,SearchRanking.Rank Rank) ReadRankedHit(SqliteDataReader r,IReadOnlyList<string> parsed,string[] keys){
        var content=r.GetString(4); var savedSummary=r.GetString(5);
        var nameKey=r.GetString(10); var pathKey=r.GetString(11); var contentKey=r.GetString(12);
        // The field label is the first of file name, path or body in which some key meets a
        // condition; body is the default.
        var rank=SearchRanking.Evaluate(nameKey,pathKey,contentKey,keys); var field=SearchRanking.Field(nameKey,keys).Conditions>0?"ファイル名":SearchRanking.Field(pathKey,keys).Conditions>0?"パス":"本文";
        var snippet=MakeSnippet(content,savedSummary,parsed,rank.ContentStart);
        var hit=new SearchHit(r.GetInt64(0),r.GetString(1),r.GetString(2),r.GetString(3),snippet,field,r.GetString(6),r.GetInt64(7),
            new DateTime(r.GetInt64(8),DateTimeKind.Utc).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),
            r.GetInt32(9),rank.SharedConditions,rank.Span==int.MaxValue?0:rank.Span);
        return (hit,rank);
    }

    private static void BindTerms(SqliteCommand cmd,string[] keys,string ext)
    {
        const string Phrase="\"{0}\"";
        for(int i=0;i<keys.Length;i++)
        {
            // Expand equivalent notations before trigram matching.
            var variants=SearchRanking.Variants(keys[i]);
            // A trigram key becomes an FTS5 OR of quoted phrases, one per variant, with embedded
            // double quotes doubled, for example "a" OR "b". A short key becomes an escaped %key%
            // LIKE pattern.
            var match=RuneLength(keys[i])>=3 ? string.Join(" OR ",variants.Select(k=>string.Format(CultureInfo.InvariantCulture,Phrase,k.Replace("\"","\"\"")))) : "%"+EscapeLike(keys[i])+"%";
            cmd.Parameters.AddWithValue("@term"+i,match);
            // Keys containing numbers are also bound for the condition check.
            if (Regex.IsMatch(keys[i],@"\d+(?:\.\d+)?")) cmd.Parameters.AddWithValue("@key"+i,keys[i]);
        }
        if (ext.Length>0) cmd.Parameters.AddWithValue("@ext",ext);
    }
    /// <summary>
    /// Counts Unicode scalar values, so a character outside the BMP counts once and a two-character
    /// kanji word counts 2, below the trigram threshold.
    /// </summary>
    private static int RuneLength(string s){int n=0;foreach(var _ in s.EnumerateRunes())n++;return n;}
    /// <summary>
    /// The backslash is escaped first so that the escapes added for % and _ are not doubled again.
    /// </summary>
    private static string EscapeLike(string s)=>s.Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_");

    /// <summary>
    /// Builds a single-line excerpt of about 230 characters around the best match position, marked
    /// with … where it is cut off.
    /// </summary>
    private static string MakeSnippet(string content,string savedSummary,
                                      IReadOnlyList<string> terms,int nearStart)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            // Without extracted text, a saved summary is used if present, otherwise a fixed notice
            // that only name and path are searchable.
            if (!string.IsNullOrWhiteSpace(savedSummary)) return savedSummary;
            return "本文は未抽出です。ファイル名・パスから検索できます。";
        }
        // A proximity start from ranking is clamped to the last character; otherwise the earliest
        // case-insensitive hit of any parsed term in the raw content is used, or 0 when none
        // occurs.
        var pos=nearStart>=0? Math.Min(nearStart,content.Length-1):
            terms.Select(t=>content.IndexOf(t,StringComparison.OrdinalIgnoreCase))
                 .Where(i=>i>=0).DefaultIfEmpty(0).Min();
        // Shows up to 55 characters before the hit. For example, with 1000 characters and pos 300
        // the window is 245 to 474, with … on both sides; with pos 20 it starts at 0, without a
        // leading ….
        int start=Math.Max(0,pos-55), length=Math.Min(230,content.Length-start);
        string s=content.Substring(start,length).Replace('\r',' ').Replace('\n',' ').Replace('\t',' ');
        return (start>0?"…":"")+s+(start+length<content.Length?"…":"");
    }

    /// <summary>
    /// Returns the full path only when the document's root still exists and the resolved path lies
    /// inside it; otherwise it returns null.
    /// </summary>
    public string? GetFileForOpening(long id)
    {
        using var conn=Open(); using var cmd=conn.CreateCommand();
        cmd.CommandText=@"SELECT d.path,r.path FROM documents d
JOIN roots r ON r.id=d.root_id WHERE d.id=@id;"; cmd.Parameters.AddWithValue("@id",id);
        using var r=cmd.ExecuteReader(); if (!r.Read()) return null;
        string file=Path.GetFullPath(r.GetString(0)), root=r.GetString(1);
        return IsWithin(file,root) ? file : null;
    }
    /// <summary>
    /// Both paths are resolved and trimmed first. Matching requires equality or a separator right
    /// after the parent, so C:\Foo contains C:\Foo\a but not C:\FooBar. The comparison ignores
    /// case.
    /// </summary>
    internal static bool IsWithin(string child,string parent)
    {
        string c=Path.TrimEndingDirectorySeparator(Path.GetFullPath(child));
        string p=Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent));
        return c.Equals(p,StringComparison.OrdinalIgnoreCase) ||
               c.StartsWith(p+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    }
}
