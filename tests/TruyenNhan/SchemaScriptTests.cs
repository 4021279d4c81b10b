/*
 * Parses TruyenNhan.sql with ScriptDom and scans TruyenNhanBusiness.cs with regular expressions,
 * then reports every name the code uses that the script does not create. Statements cuts the C#
 * into per-member statements of joined string literals and collects row column reads. The first
 * test takes the tables, aliases and columns from each SQL-looking statement and checks them, and
 * the column reads, against the script's CREATE TABLE definitions plus the Catalog views. The
 * second test matches each stored procedure call and each SqlParameter, with its type and
 * direction, against the script's CREATE PROCEDURE definitions. Both tests collect every miss
 * before asserting, so one failure lists all the gaps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

/// <summary>
/// 005_TruyenNhanTVAN/Database/TruyenNhan.sql against the SQL text of TruyenNhanBusiness.cs, both
/// read as text: every table, column, stored procedure and parameter the code names must be
/// created by the script.
/// </summary>
public class SchemaScriptTests
{
    const RegexOptions I = RegexOptions.IgnoreCase;
    static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;
    // System views the code queries, with the columns it reads.
    static readonly Dictionary<string, string[]> Catalog = new Dictionary<string, string[]>(Ci) { ["sys.all_columns"] = new[] { "name", "object_id" } };
    /// <summary>
    /// Words that can sit where an alias or column name would go; they are never taken as either.
    /// </summary>
    static readonly HashSet<string> Keywords = new HashSet<string>(("select distinct top from where and or not in is null as on inner left join " +
        "update set insert into order by desc union if exists alter table add int").Split(' '), Ci);
    // Comments, row["COL"] / Field<T>("COL") / Columns.Contains("COL"), string literals, char literals, statement ends.
    static readonly Regex Token = new Regex(@"//[^\n]*|/\*.*?\*/|(?:\[|Field<\w+>\(|Columns\.Contains\()\s*""(?<col>\w+)""" +
        @"|@""(?<lit>(?:[^""]|"""")*)""|""(?<lit>(?:[^""\\\n]|\\.)*)""|'(?:[^'\\\n]|\\.)'|(?<end>[;{}])", RegexOptions.Singleline);
    /// <summary>
    /// A line that starts with a modifier and reaches an opening parenthesis before any ;, = or {
    /// marks a method or constructor. A field initialized with new X( is excluded because its =
    /// comes first.
    /// </summary>
    static readonly Regex Member = new Regex(@"^[ \t]*(?:public|private|protected|internal|static)\b[^;={\n]*\(", RegexOptions.Multiline);

    static string Code() => File.ReadAllText(Path.Combine(AspNetSite.RepoFolder("005_TruyenNhanTVAN"), "src", "TruyenNhanBusiness.cs"));

    static List<TSqlStatement> Script()
    {
        var sql = File.ReadAllText(Path.Combine(AspNetSite.RepoFolder("005_TruyenNhanTVAN"), "Database", "TruyenNhan.sql"));
        // Quoted identifiers are on; any parse error fails the test and lists each line and
        // message.
        var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out IList<ParseError> errors);
        Assert.True(errors.Count == 0, "TruyenNhan.sql does not parse: " + string.Join("; ", errors.Select(e => $"line {e.Line}: {e.Message}")));
        return script.Batches.SelectMany(b => b.Statements).ToList();
    }

    /// <summary>
    /// The text of each C# statement (its literals joined, leaving out arguments of calls other
    /// than Format and DataTable.Select), with the member it sits in. A WHERE / AND fragment built
    /// apart is added to the next SQL statement of its member, the one it is formatted into.
    /// </summary>
    static List<(int Member, string Text, string Raw)> Statements(string code, List<(int Member, string Col)> columnReads)
    {
        // A member's number is the count of member starts at or before a position: text before the
        // first member is 0, and text inside the third member is 3.
        var starts = Member.Matches(code).Cast<Match>().Select(m => m.Index).ToList();
        Func<int, int> member = pos => starts.Count(s => s <= pos);
        var list = new List<(int, string, string)>();
        string text = "", fragments = "";
        int from = 0, last = -1;
        foreach (Match m in Token.Matches(code))
        {
            if (m.Groups["col"].Success) columnReads.Add((member(m.Index), m.Groups["col"].Value));
            else if (m.Groups["lit"].Success)
            {
                // The 30 characters before a literal decide whether it is a call argument.
                // Foo("x") is skipped, while string.Format("select ...") and dt.Select("...") are
                // kept.
                var before = code.Substring(Math.Max(0, m.Index - 30), Math.Min(30, m.Index));
                if (!Regex.IsMatch(before, @"\w\(\s*$") || Regex.IsMatch(before, @"(Format|\.Select)\(\s*$"))
                    text += m.Groups["lit"].Value.Replace("\"\"", "\"").Replace("\\r\\n", " ");
            }
            else if (m.Groups["end"].Success)
            {
                int at = member(m.Index);
                // Pending WHERE/AND fragments never carry over into another member.
                if (at != last) fragments = "";
                last = at;
                // Text starting with WHERE or AND is held back and appended to the member's next
                // SQL statement: "where A = 1" followed by "select * from T {0}" gives "select *
                // from T {0} where A = 1".
                if (Regex.IsMatch(text, @"^\s*(where|and)\b", I)) fragments += " " + text;
                else if (text.Trim() != "")
                {
                    bool sql = Regex.IsMatch(text, @"\b(select|update|insert)\b", I);
                    // Raw is the source between the previous statement end and this one; it is
                    // used later to find DataTable.Select calls.
                    list.Add((at, sql ? text + fragments : text, code.Substring(from, m.Index - from)));
                    if (sql) fragments = "";
                }
                text = "";
                from = m.Index + 1;
            }
        }
        return list;
    }

    [Fact]
    public void ScriptCreatesEveryTableAndColumnTheCodeNames()
    {
        // Tables are keyed by base identifier, so dbo.X and X are the same table; table and column
        // names compare without case.
        var tables = Script().OfType<CreateTableStatement>().ToDictionary(t => t.SchemaObjectName.BaseIdentifier.Value,
            t => new HashSet<string>(t.Definition.ColumnDefinitions.Select(c => c.ColumnIdentifier.Value), Ci), Ci);
        foreach (var c in Catalog) tables[c.Key] = new HashSet<string>(c.Value, Ci);
        var missing = new SortedSet<string>(Ci);
        var outputNames = new HashSet<string>(Ci);
        var memberTables = new Dictionary<int, HashSet<string>>();
        var columnReads = new List<(int Member, string Col)>();
        // need checks only tables the script knows; an unknown table is reported once as "table
        // X", not once per column.
        Action<string, string> need = (table, col) => { if (tables.ContainsKey(table) && !tables[table].Contains(col)) missing.Add(table + "." + col); };
        var statements = Statements(Code(), columnReads);
        foreach (var st in statements)
        {
            // Statements without SQL are skipped here but still count for the column reads below.
            if (!Regex.IsMatch(st.Text, @"\b(select|update|insert)\b", I)) continue;
            // String literals and {n} placeholders become 0 so their contents are not read as
            // names; brackets and dbo. are removed so that [dbo].[T] matches T.
            var sql = Regex.Replace(st.Text, @"(?<!\w)N?'[^']*'", " 0 ");
            sql = Regex.Replace(Regex.Replace(Regex.Replace(sql, @"\{\d+\}", " 0 "), @"[\[\]]", ""), @"\bdbo\.", "", I);
            // Each statement and each UNION branch is checked on its own, with its own tables and
            // aliases.
            foreach (var part in Regex.Split(sql, @";|\bunion\b", I))
            {
                // The names after FROM, JOIN, UPDATE, INTO or TABLE are the part's tables, and
                // each also counts as its own alias.
                var named = Regex.Matches(part, @"\b(?:from|join|update|into|table)\s+(\w+(?:\.\w+)?)", I).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
                var aliases = new Dictionary<string, string>(Ci);
                foreach (var t in named) aliases[t] = t;
                // "from T x" or "join T as x" maps x to T, unless x is a keyword such as where or
                // on.
                foreach (Match m in Regex.Matches(part, @"\b(?:from|join)\s+(\w+(?:\.\w+)?)\s+(?:as\s+)?(\w+)", I))
                    if (!Keywords.Contains(m.Groups[2].Value)) aliases[m.Groups[2].Value] = m.Groups[1].Value;
                // A name right after a closing parenthesis is taken as a derived-table alias,
                // whose columns cannot be checked.
                var derived = new HashSet<string>(Regex.Matches(part, @"\)\s*(\w+)").Cast<Match>().Select(m => m.Groups[1].Value), Ci);
                // AS names that are not table aliases are output columns. They are collected
                // across the whole file, so row reads of them pass in any member.
                var outputs = Regex.Matches(part, @"\bas\s+(\w+)", I).Cast<Match>().Select(m => m.Groups[1].Value).Where(a => !aliases.ContainsKey(a)).ToList();
                outputNames.UnionWith(outputs);
                foreach (var t in named)
                    if (!tables.ContainsKey(t)) missing.Add("table " + t);
                if (!memberTables.ContainsKey(st.Member)) memberTables[st.Member] = new HashSet<string>(Ci);
                memberTables[st.Member].UnionWith(named);
                // INSERT column lists and SET targets belong to the table written.
                foreach (Match m in Regex.Matches(part, @"\binsert\s+into\s+(\w+)\s*\(([^)]*)\)", I))
                    foreach (var c in m.Groups[2].Value.Split(',')) need(m.Groups[1].Value, c.Trim());
                foreach (Match m in Regex.Matches(part, @"\bupdate\s+(\w+)\s+set\s+(.*?)(?=\bwhere\b|\bfrom\b|$)", I | RegexOptions.Singleline))
                    foreach (Match a in Regex.Matches(m.Groups[2].Value, @"(?:^|,)\s*(\w+)\s*=")) need(m.Groups[1].Value, a.Groups[1].Value);
                // x.col with a known alias checks col against that table; any other qualifier is
                // reported, except derived-table aliases and schema-qualified table names.
                foreach (Match m in Regex.Matches(part, @"\b([A-Za-z_]\w*)\.(\w+)\b"))
                {
                    if (aliases.TryGetValue(m.Groups[1].Value, out var t)) need(t, m.Groups[2].Value);
                    else if (!derived.Contains(m.Groups[1].Value) && !named.Contains(m.Value, Ci)) missing.Add("alias " + m.Value);
                }
                // Any other name must be a column of one of the statement's tables.
                foreach (Match m in Regex.Matches(part, @"(?<![\w.])([A-Za-z_]\w*)(?![\w.])(?!\s*\()"))
                {
                    var name = m.Groups[1].Value;
                    if (Keywords.Contains(name) || aliases.ContainsKey(name) || derived.Contains(name) || outputs.Contains(name, Ci)) continue;
                    var known = named.Where(tables.ContainsKey).ToList();
                    // For "select A from T join U", A is reported as T/U.A only when neither table
                    // has it; when none of the part's tables is in the script, nothing is reported
                    // here.
                    if (known.Count > 0 && !known.Any(t => tables[t].Contains(name))) missing.Add(string.Join("/", known) + "." + name);
                }
            }
        }
        // DataTable.Select filters read columns of rows the member loaded, like row["COL"].
        foreach (var st in statements.Where(s => Regex.IsMatch(s.Raw, @"\.Select\(\s*""")))
            foreach (Match m in Regex.Matches(Regex.Replace(st.Text, @"'[^']*'", ""), @"(\w+)\s*="))
                columnReads.Add((st.Member, m.Groups[1].Value));
        foreach (var read in columnReads)
        {
            // Members without SQL read the tables loaded elsewhere (the static configuration).
            var from = memberTables.TryGetValue(read.Member, out var ts) ? ts.Where(tables.ContainsKey) : tables.Keys;
            // An output alias from any member also satisfies the read.
            if (!outputNames.Contains(read.Col) && !from.Any(t => tables[t].Contains(read.Col)))
                missing.Add("row[\"" + read.Col + "\"] of " + string.Join("/", from));
        }
        Assert.True(missing.Count == 0, "Missing from TruyenNhan.sql: " + string.Join(", ", missing));
    }

    [Fact]
    public void ScriptCreatesTheStoredProceduresWithTheParametersTheCodePasses()
    {
        var procs = Script().OfType<CreateProcedureStatement>().ToDictionary(p => p.ProcedureReference.Name.BaseIdentifier.Value,
            p => p.Parameters.ToDictionary(x => x.VariableName.Value, x => x, Ci), Ci);
        var code = Code();
        var missing = new List<string>();
        // A call is found as CommandType.StoredProcedure followed by the quoted procedure name.
        // Finding none fails the test instead of letting it pass with nothing checked.
        var called = Regex.Matches(code, @"CommandType\.StoredProcedure,\s*""(\w+)""").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        Assert.NotEmpty(called);
        foreach (var name in called.Where(n => !procs.ContainsKey(n))) missing.Add("procedure " + name);
        // Only parameters declared in the form SqlParameter v = new SqlParameter("@p",
        // SqlDbType.X) are checked.
        foreach (Match m in Regex.Matches(code, @"SqlParameter\s+(\w+)\s*=\s*new\s+SqlParameter\(\s*""(@\w+)"",\s*SqlDbType\.(\w+)\)"))
        {
            string name = m.Groups[2].Value, type = m.Groups[3].Value;
            // A parameter counts as output if its variable is given Direction =
            // ParameterDirection.Output anywhere in the file.
            bool output = Regex.IsMatch(code, @"\b" + m.Groups[1].Value + @"\.Direction\s*=\s*ParameterDirection\.Output");
            // The procedure the parameter goes to: the next one called after its declaration.
            var call = Regex.Match(code.Substring(m.Index), @"CommandType\.StoredProcedure,\s*""(\w+)""").Groups[1].Value;
            // A missing procedure or parameter is reported per parameter, as the procedure name
            // followed by the parameter name.
            if (!procs.TryGetValue(call, out var ps) || !ps.TryGetValue(name, out var p)) { missing.Add(call + " " + name); continue; }
            // Only built-in SQL types have a SqlDataTypeOption; any other declared type gives null
            // and never fits.
            var declared = (p.DataType as SqlDataTypeReference)?.SqlDataTypeOption.ToString();
            // SqlDbType has no Numeric member, so a Decimal parameter also fits a NUMERIC
            // declaration.
            bool fits = declared == type || (type == "Decimal" && declared == "Numeric");
            // Direction must agree both ways: OUTPUT in the script with no Output direction in the
            // code is reported too.
            if (!fits || output != (p.Modifier == ParameterModifier.Output))
                missing.Add($"{call} {name} {type}{(output ? " OUTPUT" : "")} (script: {declared} {p.Modifier})");
        }
        Assert.True(missing.Count == 0, "Missing from TruyenNhan.sql: " + string.Join(", ", missing));
    }
}
