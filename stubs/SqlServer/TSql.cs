// SQL Server stand-in: rewrites the T-SQL that the service sends (its own and EF6's) into
// PostgreSQL, only as far as that SQL and src/Database/ERP.sql need.
using System.Text.RegularExpressions;

static class TSql
{
    // Run once at start: what PostgreSQL lacks for the service's SQL.
    public static readonly string[] Setup =
    {
        "CREATE OR REPLACE FUNCTION serverproperty(text) RETURNS int LANGUAGE sql AS $$ SELECT CASE $1 WHEN 'EngineEdition' THEN 3 END $$",
        "CREATE OR REPLACE FUNCTION bool_eq_int(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = ($2 <> 0)'",
        "CREATE OR REPLACE FUNCTION int_eq_bool(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT ($1 <> 0) = $2'",
        "CREATE OPERATOR = (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = bool_eq_int)",
        "CREATE OPERATOR = (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = int_eq_bool)",
    };

    static readonly (string From, string To)[] Rewrites =
    {
        (@"^[\s;]+", ""),
        (@"(?<![\w'])N'", "'"),
        (@"\s*SELECT\s+\[(\w+)\]\s+FROM\s+\S+\s+WHERE\s+@@ROWCOUNT\s*>\s*0\s+AND\s+\[\w+\]\s*=\s*scope_identity\(\)", " RETURNING $1 AS \"$1\""),
        (@"\bINSERT\s+(?!INTO\b)", "INSERT INTO "),
        (@"(\[dbo\]|\bdbo)\.", ""),
        (@"\bbit\b", "boolean"),
        (@"\bdatetime2?\b", "timestamp"),
        (@"\bnvarchar\s*\(\s*max\s*\)", "text"),
        (@"\bnvarchar\b", "varchar"),
        (@"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "serial"),
        (@"\bCREATE\s+TABLE\b", "CREATE TABLE IF NOT EXISTS"),
        (@"\bUPDATE\s+(\w+)\s+SET\s+(.+?)\s+FROM\s+(\w+)\s+(?:AS\s+)?\1\s+(?:INNER\s+)?JOIN\s+(\w+)\s+ON\s+", "UPDATE $3 $1 SET $2 FROM $4 WHERE "),
    };

    public static string Translate(string sql)
    {
        foreach (var (from, to) in Rewrites)
            sql = Regex.Replace(sql, from, to, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        sql = Regex.Replace(sql, @"\[([^\]]+)\]", m => "\"" + m.Groups[1].Value.ToLowerInvariant() + "\"");

        // TOP (n) becomes LIMIT n at the end of its own select.
        for (Match m; (m = Regex.Match(sql, @"\bTOP\s*\(\s*(\d+)\s*\)", RegexOptions.IgnoreCase)).Success;)
        {
            int end = End(sql, m.Index + m.Length, false);
            sql = sql.Substring(0, end) + " LIMIT " + m.Groups[1].Value + sql.Substring(end);
            sql = sql.Remove(m.Index, m.Length);
        }

        // A select item written "alias = expr" becomes "expr AS alias".
        var item = new Regex(@"(?<=(\bSELECT|,)\s+)(\w+)\s*=\s*", RegexOptions.IgnoreCase);
        for (Match m = item.Match(sql); m.Success; m = item.Match(sql, m.Index + 1))
        {
            int start = m.Index + m.Length, end = End(sql, start, true);
            sql = sql.Substring(0, m.Index) + sql.Substring(start, end - start).TrimEnd() + " AS " + m.Groups[2].Value + " " + sql.Substring(end);
        }
        return sql;
    }

    // Where the clause that starts at p ends: a closing parenthesis, a ';' or the end of the text,
    // and with items also a ',' or FROM, each outside parentheses and quotes.
    static readonly Regex FromWord = new Regex(@"\G(?<!\w)FROM\b", RegexOptions.IgnoreCase);

    static int End(string sql, int p, bool items)
    {
        for (int depth = 0; p < sql.Length; p++)
        {
            char c = sql[p];
            if (c == '\'') p = Math.Max(p, sql.IndexOf('\'', p + 1));
            else if (c == '(') depth++;
            else if (c == ')' && depth-- == 0) break;
            else if (depth == 0 && (c == ';' || items && (c == ',' || FromWord.Match(sql, p).Success)))
                break;
        }
        return p;
    }
}
