// Stand-in for SQL Server, for running and testing this project on a machine that has none.
// It is not SQL Server: it speaks enough TDS 7.4 on 127.0.0.1 for Mono's System.Data.SqlClient
// (no encryption), keeps the data in a SQLite file (datetimes as 'yyyy-MM-dd HH:mm:ss' text) and
// translates into SQLite the T-SQL forms that the project sends, and nothing beyond them.
// Usage: SqlServer <file.sqlite> [--port N] [script.sql ...]   (port 1433 by default)
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

static class Program
{
    const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    const string TooComplex = "Too many full-text columns or the full-text query is too complex to be executed.";
    static SqliteConnection Db = null!;
    static readonly Dictionary<string, string> Procedures = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, (List<string> Pars, string Body)> Functions = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, Func<string, bool>> Conditions = new();

    static void Main(string[] args)
    {
        int port = 1433;
        var scripts = new List<string>();
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[++i]);
            else scripts.Add(args[i]);
        }
        Db = new SqliteConnection("Data Source=" + args[0]);
        Db.Open();
        Db.CreateFunction("ft_contains", (object?[] a) => a.Skip(1).Any(v => v is string t && Condition((string)a[0]!)(t)) ? 1 : 0);
        foreach (string script in scripts)
        {
            foreach (string batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", I | RegexOptions.Multiline))
            {
                try { Define(batch); }
                catch (Exception e) { Console.Error.WriteLine(script + ": " + e.Message); }
            }
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    // A schema batch: a procedure or scalar function is kept by name, anything else is run.
    static void Define(string batch)
    {
        batch = Regex.Replace(batch, @"--[^\n]*", "");
        // The parameter declarations in the header, and any default values they give, are dropped,
        // so only the parameters the client sends exist in the body; SQL Server would apply the
        // declared defaults.
        Match m = Regex.Match(batch, @"^\s*create\s+proc(?:edure)?\s+(?:dbo\.)?(\w+).*?\bas\b(.*)$", I);
        if (m.Success) { Procedures[m.Groups[1].Value] = m.Groups[2].Value; return; }
        m = Regex.Match(batch, @"^\s*create\s+function\s+(?:dbo\.)?(\w+)\s*\((.*?)\)\s*returns\s.*?\bas\s+begin\s+return\s+(.*?);?\s*end\s*$", I);
        if (m.Success)
        {
            var pars = Regex.Matches(m.Groups[2].Value, @"@\w+").Select(p => p.Value).ToList();
            Functions[m.Groups[1].Value] = (pars, m.Groups[3].Value);
            return;
        }
        byte[] reply = batch.Trim() != "" ? Run(batch, new(), false) : new byte[1];
        if (reply[0] == 0xAA) throw new Exception(Encoding.Unicode.GetString(reply, 11, 2 * BitConverter.ToUInt16(reply, 9)));
    }

    // ---- TDS ----

    static void Serve(TcpClient client)
    {
        using (client)
        {
            NetworkStream s = client.GetStream();
            try
            {
                while (true)
                {
                    var msg = new MemoryStream();
                    byte type;
                    byte[] head;
                    do
                    {
                        head = Read(s, 8);
                        type = head[0];
                        msg.Write(Read(s, (head[2] << 8 | head[3]) - 8));
                    } while ((head[1] & 1) == 0);
                    byte[] data = msg.ToArray();
                    byte[] reply = type switch
                    {
                        0x12 => PreLogin(),
                        0x10 => Login(),
                        0x01 => Batch(data),
                        0x03 => Rpc(data),
                        0x06 => Done(0xFD, 0x20, 0),
                        _ => throw new IOException("packet type " + type),
                    };
                    int at = 0, id = 1;
                    do
                    {
                        int n = Math.Min(4088, reply.Length - at);
                        s.Write(new byte[] { 4, (byte)(at + n >= reply.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 });
                        s.Write(reply, at, n);
                        at += n;
                    } while (at < reply.Length);
                }
            }
            catch (Exception e) when (e is not IOException) { Console.Error.WriteLine(e); }
            catch (IOException) { }
        }
    }

    static byte[] Read(Stream s, int n)
    {
        byte[] b = new byte[n];
        s.ReadExactly(b);
        return b;
    }

    // Encryption: not supported (2), so the client sends everything in the clear.
    static byte[] PreLogin() => new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2, 0, 0 };

    /// <summary>
    /// The login record is never read: any user name and password are accepted, and the packet size
    /// is always reported as 4096, whatever the client asked for, unlike SQL Server.
    /// </summary>
    static byte[] Login()
    {
        var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
        string prog = "SQL Server stand-in";
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + 1 + prog.Length * 2 + 4));
        w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
        BVarChar(w, prog);
        w.Write(new byte[] { 11, 0, 0, 0 });
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + 2 * (1 + 8)));
        w.Write((byte)4);
        BVarChar(w, "4096");
        BVarChar(w, "4096");
        // The default collation, Latin1_General_CI_AS, which SqlClient sends with text parameters.
        w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0 });
        w.Write(Done(0xFD, 0, 0));
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    // The command code is SELECT (0xC1) for a result set, else INSERT (0xC3), whose count SqlClient
    // adds to the rows affected.
    static byte[] Done(byte token, ushort status, long count, bool select = true)
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write(token);
        w.Write(status);
        w.Write((ushort)(select ? 0xC1 : 0xC3));
        w.Write(count);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    static void BVarChar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    static byte[] Batch(byte[] data)
    {
        int at = BitConverter.ToInt32(data, 0);
        return Run(Encoding.Unicode.GetString(data, at, data.Length - at), new(), false);
    }

    // One RPC: sp_executesql (procedure id 10) or a procedure of the schema, with its parameters.
    static byte[] Rpc(byte[] data)
    {
        var r = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
        r.BaseStream.Position = r.ReadInt32();
        int len = r.ReadUInt16();
        string name = len == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(r.ReadChars(len));
        r.ReadUInt16();
        var values = new List<object?>();
        var pars = new Dictionary<string, object?>();
        while (r.BaseStream.Position < data.Length)
        {
            string pname = new string(r.ReadChars(r.ReadByte()));
            r.ReadByte();
            object? v = Value(r);
            values.Add(v);
            if (pname != "") pars[pname] = v;
        }
        name = Regex.Replace(name, @"^(dbo\.)", "", I);
        if (name == "sp_executesql") return Run((string)values[0]!, pars, true);
        if (Procedures.TryGetValue(name, out string? body)) return Run(body, pars, true);
        return Error("Could not find stored procedure '" + name + "'.", true);
    }

    // A parameter value of the types that SqlClient sends for int, bit, float, datetime and text.
    static object? Value(BinaryReader r)
    {
        byte type = r.ReadByte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F:
                r.ReadByte();
                byte n = r.ReadByte();
                if (n == 0) return null;
                byte[] b = r.ReadBytes(n);
                if (type == 0x6D) return n == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
                if (type == 0x6F)
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(BitConverter.ToUInt32(b, 4) / 0.3).ToString("yyyy-MM-dd HH:mm:ss");
                return n == 1 ? b[0] : n == 2 ? BitConverter.ToInt16(b) : n == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b);
            case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0x63: case 0x23:
                bool unicode = type == 0xE7 || type == 0xEF || type == 0x63;
                bool text = type == 0x63 || type == 0x23;
                int max = text ? r.ReadInt32() : r.ReadUInt16();
                r.ReadBytes(5);
                byte[]? bytes;
                if (max == 0xFFFF && !text)
                {
                    if (r.ReadUInt64() == ulong.MaxValue) return null;
                    var ms = new MemoryStream();
                    for (int chunk; (chunk = r.ReadInt32()) > 0;) ms.Write(r.ReadBytes(chunk));
                    bytes = ms.ToArray();
                }
                else
                {
                    int size = text ? r.ReadInt32() : r.ReadUInt16();
                    bytes = size == -1 || (!text && size == 0xFFFF) ? null : r.ReadBytes(size);
                }
                return bytes == null ? null : (unicode ? Encoding.Unicode : Encoding.Latin1).GetString(bytes);
            default:
                throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
        }
    }

    static byte[] Error(string message, bool proc)
    {
        var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
        // Every error is sent as number 50000, state 1 and severity 16, whatever failed; SQL
        // Server sends the number and severity that belong to each error.
        w.Write(50000);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        w.Write((byte)0);
        w.Write((byte)0);
        w.Write(1);
        w.Write(Done(proc ? (byte)0xFE : (byte)0xFD, 2, 0));
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    // ---- Running T-SQL ----

    // Runs the statements of one batch, each read whole under the lock, and returns their tokens;
    // an error returns only the ERROR token.
    static byte[] Run(string sql, Dictionary<string, object?> pars, bool proc)
    {
        var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
        try
        {
            var literals = new List<string>();
            string masked = Regex.Replace(Mask(sql, literals), @"--[^\n]*", "");
            // Statements are told apart only by ';'. In T-SQL most statements need no terminator,
            // so two statements written without one reach SQLite as one and fail there.
            string[] statements = masked.Split(';').Where(t => t.Trim() != "").ToArray();
            lock (Db)
            {
                for (int i = 0; i < statements.Length; i++)
                {
                    int top = -1;
                    bool percent = false;
                    string stmt = Unmask(Translate(statements[i], literals, ref top, ref percent), literals);
                    // SQLite compares text with '=' by exact characters, so unlike the
                    // case-insensitive Latin1_General_CI_AS collation reported at login, 'Abc' and
                    // 'abc' differ here.
                    using var cmd = new SqliteCommand(stmt, Db);
                    foreach (var p in pars) cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                    using SqliteDataReader reader = cmd.ExecuteReader();
                    long count = reader.FieldCount > 0 ? Rows(w, reader, top, percent) : reader.RecordsAffected;
                    w.Write(Done(proc ? (byte)0xFF : (byte)0xFD, (ushort)(0x10 | (proc || i < statements.Length - 1 ? 1 : 0)), count, reader.FieldCount > 0));
                }
            }
            if (!proc && statements.Length == 0) w.Write(Done(0xFD, 0, 0));
            if (proc)
            {
                w.Write((byte)0x79);
                w.Write(0);
                w.Write(Done(0xFE, 0, 0));
            }
            return ((MemoryStream)w.BaseStream).ToArray();
        }
        catch (Exception e)
        {
            return Error(e is SqliteException se ? se.Message.Replace("SQLite Error " + se.SqliteErrorCode + ": ", "") : e.Message, proc);
        }
    }

    // String literals are set aside while the statement is rewritten, so no rewrite looks into them.
    static string Mask(string sql, List<string> literals) =>
        Regex.Replace(sql, "'(?:[^']|'')*'", m => { literals.Add(m.Value); return "\u0001" + (literals.Count - 1) + "\u0001"; });

    static string Unmask(string sql, List<string> literals) =>
        Regex.Replace(sql, "\u0001(\\d+)\u0001", m => literals[int.Parse(m.Groups[1].Value)]);

    static string Translate(string s, List<string> literals, ref int top, ref bool percent)
    {
        s = Calls(s, @"\bdbo\.(\w+)", (m, inner) =>
        {
            var f = Functions[m.Groups[1].Value];
            List<string> args = Split(inner);
            string body = Mask(f.Body, literals);
            for (int i = 0; i < f.Pars.Count; i++) body = Regex.Replace(body, f.Pars[i] + @"\b", "(" + args[i] + ")", I);
            return "(" + body + ")";
        });
        string stmt = s;
        s = Calls(s, @"\bcontains", (m, inner) =>
        {
            List<string> args = Split(inner);
            string cond = Unmask(args[1], literals);
            Condition(cond.Substring(1, cond.Length - 2).Replace("''", "'"));
            string[] col = args[0].Trim().Split('.');
            if (col[1] != "*") return "ft_contains(" + args[1] + ", " + args[0] + ")";
            Match alias = Regex.Match(stmt, @"\b(?:from|join)\s+(\w+)\s+(?:as\s+)?" + col[0] + @"\b", I);
            string table = alias.Success ? alias.Groups[1].Value : col[0];
            var cols = new List<string>();
            using (var cmd = new SqliteCommand("select name, type from pragma_table_info(@t)", Db))
            {
                cmd.Parameters.AddWithValue("@t", table);
                using var r = cmd.ExecuteReader();
                while (r.Read()) if (Regex.IsMatch(r.GetString(1), @"^n?(varchar|text)", I)) cols.Add(col[0] + "." + r.GetString(0));
            }
            return "ft_contains(" + args[1] + ", " + string.Join(", ", cols) + ")";
        });
        s = Calls(s, @"\bconvert", (m, inner) => "strftime('%Y-%m-%d %H:%M:%S', " + Split(inner)[1] + ")");
        s = Regex.Replace(s, @"\bgetdate\(\)\s*-\s*(\d+)", "(datetime('now','localtime','-$1 days'))", I);
        s = Regex.Replace(s, @"\bgetdate\(\)", "(datetime('now','localtime'))", I);
        // NEWID() in SQL Server yields a uniqueidentifier; here random() yields a random integer.
        // The two order rows alike, but the value itself is not a GUID.
        s = Regex.Replace(s, @"\bnewid\(\)", "random()", I);
        if (Regex.IsMatch(s, @"^\s*select\b", I))
            s = Calls(s, @"(?<=\bselect\s+|,\s*)(\w+)\s*=\s*", (m, inner) => "(" + inner + ") as " + m.Groups[1].Value);
        s = Regex.Replace(s, @"^\s*delete\s+(\w+)\s+from\s+(.*)$", "delete from $1 where rowid in (select $1.rowid from $2)", I);
        s = Regex.Replace(s, @"^\s*delete\s+(?!from\b)(\w+)\b", "delete from $1", I);
        for (Match m; (m = Regex.Match(s, @"\bunion\s*\(", I)).Success;)
        {
            int open = m.Index + m.Length - 1, close = Close(s, open);
            s = s.Substring(0, open) + " " + s.Substring(open + 1, close - open - 1) + " " + s.Substring(close + 1);
        }
        // TOP N in a subquery becomes LIMIT N; on the outer query it, and TOP N PERCENT, cut the
        // rows read.
        MatchCollection tops = Regex.Matches(s, @"\btop\s+(\d+)(\s+percent)?\b", I);
        for (int t = tops.Count - 1; t >= 0; t--)
        {
            Match m = tops[t];
            int depth = s.Substring(0, m.Index).Count(c => c == '(') - s.Substring(0, m.Index).Count(c => c == ')');
            string rest = s.Substring(m.Index + m.Length);
            if (depth == 0)
            {
                top = int.Parse(m.Groups[1].Value);
                percent = m.Groups[2].Success;
            }
            else
            {
                int end = Close("(" + rest, 0) - 1;
                rest = rest.Substring(0, end) + " limit " + m.Groups[1].Value + rest.Substring(end);
            }
            s = s.Substring(0, m.Index) + rest;
        }
        return s;
    }

    // Rewrites each call that the pattern finds just before its "(", given the text inside.
    static string Calls(string s, string pattern, Func<Match, string, string> rewrite)
    {
        var re = new Regex(pattern + @"\s*\(", I);
        for (Match m; (m = re.Match(s)).Success;)
        {
            int open = m.Index + m.Length - 1, close = Close(s, open);
            s = s.Substring(0, m.Index) + rewrite(m, s.Substring(open + 1, close - open - 1)) + s.Substring(close + 1);
        }
        return s;
    }

    static int Close(string s, int open)
    {
        for (int i = open, depth = 0; i < s.Length; i++)
        {
            if (s[i] == '(') depth++;
            else if (s[i] == ')' && --depth == 0) return i;
        }
        throw new ArgumentException("Incorrect syntax: missing ')'.");
    }

    static List<string> Split(string s)
    {
        var parts = new List<string>();
        int depth = 0, from = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '(') depth++;
            else if (s[i] == ')') depth--;
            else if (s[i] == ',' && depth == 0) { parts.Add(s.Substring(from, i - from)); from = i + 1; }
        }
        parts.Add(s.Substring(from));
        return parts;
    }

    // Writes one result set and returns how many rows it sent.
    static long Rows(BinaryWriter w, SqliteDataReader reader, int top, bool percent)
    {
        int n = reader.FieldCount;
        var rows = new List<object?[]>();
        string[] types = new string[n];
        while (reader.Read())
        {
            if (rows.Count == 0) for (int i = 0; i < n; i++) types[i] = reader.GetDataTypeName(i);
            var row = new object?[n];
            for (int i = 0; i < n; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        if (rows.Count == 0) for (int i = 0; i < n; i++) types[i] = Declared(reader, i);
        if (top >= 0) rows = rows.Take(percent ? (int)Math.Ceiling(rows.Count * top / 100.0) : top).ToList();

        // Column kinds: int, smallint, datetime, float, nvarchar, nvarchar(max).
        char[] kind = new char[n];
        for (int i = 0; i < n; i++)
        {
            string t = types[i].ToLowerInvariant();
            kind[i] = t.Contains("smallint") ? 's' : t.Contains("int") ? 'i' : t.Contains("date") ? 'd' : t == "real" || t.Contains("float") ? 'f'
                : rows.Any(r => r[i] is string v && v.Length > 4000) ? 'm' : 'n';
        }
        w.Write((byte)0x81);
        w.Write((ushort)n);
        for (int i = 0; i < n; i++)
        {
            w.Write(0);
            w.Write((ushort)1);
            switch (kind[i])
            {
                case 's': w.Write(new byte[] { 0x26, 2 }); break;
                case 'i': w.Write(new byte[] { 0x26, 4 }); break;
                case 'd': w.Write(new byte[] { 0x6F, 8 }); break;
                case 'f': w.Write(new byte[] { 0x6D, 8 }); break;
                default: w.Write((byte)0xE7); w.Write((ushort)(kind[i] == 'm' ? 0xFFFF : 8000)); w.Write(new byte[] { 9, 4, 0xD0, 0, 0x34 }); break;
            }
            BVarChar(w, reader.GetName(i));
        }
        foreach (object?[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < n; i++)
            {
                object? v = row[i];
                switch (kind[i])
                {
                    case 's': if (v == null) w.Write((byte)0); else { w.Write((byte)2); w.Write(Convert.ToInt16(v, CultureInfo.InvariantCulture)); } break;
                    case 'i': if (v == null) w.Write((byte)0); else { w.Write((byte)4); w.Write(Convert.ToInt32(v, CultureInfo.InvariantCulture)); } break;
                    case 'f': if (v == null) w.Write((byte)0); else { w.Write((byte)8); w.Write(Convert.ToDouble(v, CultureInfo.InvariantCulture)); } break;
                    case 'd':
                        if (v == null) { w.Write((byte)0); break; }
                        string text = Convert.ToString(v, CultureInfo.InvariantCulture)!;
                        DateTime d = DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : DateTime.Parse(text);
                        w.Write((byte)8);
                        w.Write((d.Date - new DateTime(1900, 1, 1)).Days);
                        w.Write((uint)Math.Min(25919999, Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3)));
                        break;
                    case 'm':
                        if (v == null) { w.Write(ulong.MaxValue); break; }
                        byte[] big = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)!);
                        w.Write((ulong)big.Length);
                        if (big.Length > 0) { w.Write(big.Length); w.Write(big); }
                        w.Write(0);
                        break;
                    default:
                        if (v == null) { w.Write((ushort)0xFFFF); break; }
                        byte[] small = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)!);
                        w.Write((ushort)small.Length);
                        w.Write(small);
                        break;
                }
            }
        }
        return rows.Count;
    }

    static string Declared(SqliteDataReader reader, int i)
    {
        try { return reader.GetDataTypeName(i); }
        catch (InvalidOperationException) { return "text"; }
    }

    // ---- Full-text conditions ----

    // Quoted phrases joined by NEAR, AND, AND NOT, OR and parentheses; a phrase matches whole
    // words without regard to case, and NEAR holds when all its terms are in the text.
    static Func<string, bool> Condition(string cond)
    {
        lock (Conditions)
        {
            if (Conditions.TryGetValue(cond, out var found)) return found;
            var tokens = Regex.Matches(cond, "\"[^\"]*\"|[()]|\\w+").Select(t => t.Value).ToList();
            int at = 0, terms = 0;
            Func<string, bool> Or()
            {
                var e = And();
                while (Is("OR")) { var l = e; var r = And(); e = t => l(t) || r(t); }
                return e;
            }
            Func<string, bool> And()
            {
                var e = Term();
                while (Is("AND") || Is("NEAR"))
                {
                    bool not = Is("NOT");
                    var l = e; var r = Term();
                    e = not ? t => l(t) && !r(t) : t => l(t) && r(t);
                }
                return e;
            }
            Func<string, bool> Term()
            {
                string tok = at < tokens.Count ? tokens[at++] : "";
                if (tok == "(") { var e = Or(); if (!Is(")")) throw new ArgumentException("Syntax error in full-text search condition '" + cond + "'."); return e; }
                string[] words = tok.Trim('"').Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // SQL Server also accepts a single unquoted word as a term, as in CONTAINS(col,
                // 'apple'); here any unquoted term is a syntax error.
                if (!tok.StartsWith('"') || words.Length == 0) throw new ArgumentException("Syntax error in full-text search condition '" + cond + "'.");
                if (++terms > 64) throw new ArgumentException(TooComplex);
                // SQL Server reads a quoted term ending in '*' as a prefix search. Here the
                // asterisk is escaped and must appear literally, so "abc*" does not match
                // "abcdef".
                var re = new Regex(@"(?<!\w)" + string.Join(@"\W+", words.Select(Regex.Escape)) + @"(?!\w)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                return t => re.IsMatch(t);
            }
            bool Is(string word)
            {
                if (at < tokens.Count && tokens[at].Equals(word, StringComparison.OrdinalIgnoreCase)) { at++; return true; }
                return false;
            }
            var cond1 = Or();
            if (at < tokens.Count) throw new ArgumentException("Syntax error in full-text search condition '" + cond + "'.");
            return Conditions[cond] = cond1;
        }
    }
}
