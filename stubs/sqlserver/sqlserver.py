#!/usr/bin/env python3
"""A stand-in for Microsoft SQL Server, for the Obnelio library's tests and example.

SQL Server can't run here. This small server speaks enough TDS 7.4 for System.Data.SqlClient
(login, SQL batches, RPC: sp_executesql and procedures called by name) and hands the SQL to SQLite.
It keeps its own catalog ([sys].[objects], [sys].[sql_modules], [sys].[tables], [sys].[all_parameters],
[sys].[types], [sys].[extended_properties]) of what its clients create, runs the T-SQL that SQLite does
not take itself (DECLARE, SET, RETURN, procedure bodies, scalar and inline table functions, GETDATE, DATEADD,
DATEDIFF, ISNULL, DB_NAME, OBJECT_NAME, SCHEMA_NAME, CONNECTIONPROPERTY) and answers with real results.
No encryption, MARS or transactions.

    python3 stubs/sqlserver/sqlserver.py --port 14330
"""
import argparse, datetime, decimal, os, re, shutil, signal, socket, socketserver, sqlite3, struct, sys, tempfile, threading, uuid

VERSION = "Microsoft SQL Server stand-in on SQLite " + sqlite3.sqlite_version
SERVER_NAME = socket.gethostname()
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS

# ---------------------------------------------------------------- T-SQL text
TOKEN = re.compile(r"""(?P<ws>\s+)|(?P<cm>--[^\n]*|/\*.*?\*/)|(?P<str>[Nn]?'(?:[^']|'')*')|(?P<br>\[(?:[^\]]|\]\])*\])
 |(?P<dq>"(?:[^"]|"")*")|(?P<sysvar>@@\w+)|(?P<var>@\w+)|(?P<hex>0[xX][0-9A-Fa-f]*)|(?P<num>\d+(?:\.\d*)?(?:[eE][-+]?\d+)?|\.\d+)
 |(?P<word>[A-Za-z_#][\w$#]*)|(?P<op><>|<=|>=|!=|\|\||.)""", re.S | re.X)
STARTS = {"SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "CREATE", "DROP", "RETURN", "WITH"}
DT_RE = re.compile(r"^\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2}(\.\d+)?$")


class Tok:
    def __init__(self, kind, text):
        self.kind, self.text = kind, text
        self.up = text.upper() if kind == "word" else text


def tokens(sql):
    return [Tok(m.lastgroup, m.group()) for m in TOKEN.finditer(sql)]


def sig(toks):
    return [t for t in toks if t.kind not in ("ws", "cm")]


def text(toks):
    return "".join(t.text for t in toks)


def ident(t):
    return t.text[1:-1].replace("]]", "]") if t.kind == "br" else t.text[1:-1] if t.kind == "dq" else t.text


def split_top(toks, sep=","):
    """Splits tokens at a separator outside parentheses."""
    parts, cur, depth = [], [], 0
    for t in toks:
        if t.text == "(":
            depth += 1
        elif t.text == ")":
            depth -= 1
        if depth == 0 and t.text == sep:
            parts.append(cur)
            cur = []
        else:
            cur.append(t)
    parts.append(cur)
    return [p for p in parts if sig(p)]


def split_statements(sql):
    """Splits a batch as SQL Server does: at semicolons, and where a new statement's keyword starts."""
    stmts, cur, seen, depth = [], [], [], 0
    for t in tokens(sql):
        if t.kind in ("ws", "cm"):
            cur.append(t)
            continue
        routine = len(seen) > 1 and seen[0] == "CREATE" and seen[1] in ("PROC", "PROCEDURE", "FUNCTION")
        if depth == 0 and not routine and (t.text == ";" or (t.kind == "word" and t.up in STARTS and seen and not (
                t.up == "SELECT" and (seen[-1] in ("UNION", "ALL", "EXCEPT", "INTERSECT") or (seen[0] == "INSERT" and "SELECT" not in seen and "VALUES" not in seen) or seen[0] == "WITH")
                or t.up == "SET" and seen[0] == "UPDATE" and "SET" not in seen))):
            if sig(cur):
                stmts.append(cur)
            cur, seen = [], []
            if t.text == ";":
                continue
        depth += (t.text == "(") - (t.text == ")")
        cur.append(t)
        seen.append(t.up)
    if sig(cur):
        stmts.append(cur)
    return stmts


def strip_begin_end(toks):
    s = sig(toks)
    while s and s[-1].text == ";":
        s = s[:-1]
    if len(s) > 1 and s[0].up == "BEGIN" and s[-1].up == "END":
        return s[1:-1]
    return s


def parse_name(toks):
    """[schema].[name] or name at the start of tokens: returns (schema, name, rest)."""
    s = sig(toks)
    if len(s) > 2 and s[1].text == ".":
        return ident(s[0]), ident(s[2]), s[3:]
    return "dbo", ident(s[0]), s[1:]


# ---------------------------------------------------------------- types
TYPES = {  # name: (type id, max_length, precision, scale)
    "image": (34, 16, 0, 0), "text": (35, 16, 0, 0), "uniqueidentifier": (36, 16, 0, 0), "date": (40, 3, 10, 0),
    "time": (41, 5, 16, 7), "datetime2": (42, 8, 27, 7), "datetimeoffset": (43, 10, 34, 7), "tinyint": (48, 1, 3, 0),
    "smallint": (52, 2, 5, 0), "int": (56, 4, 10, 0), "smalldatetime": (58, 4, 16, 0), "real": (59, 4, 24, 0),
    "money": (60, 8, 19, 4), "datetime": (61, 8, 23, 3), "float": (62, 8, 53, 0), "sql_variant": (98, 8016, 0, 0),
    "ntext": (99, 16, 0, 0), "bit": (104, 1, 1, 0), "decimal": (106, 17, 38, 38), "numeric": (108, 17, 38, 38),
    "smallmoney": (122, 4, 10, 4), "bigint": (127, 8, 19, 0), "varbinary": (165, 8000, 0, 0), "varchar": (167, 8000, 0, 0),
    "binary": (173, 8000, 0, 0), "char": (175, 8000, 0, 0), "nvarchar": (231, 8000, 0, 0), "nchar": (239, 8000, 0, 0),
    "xml": (241, -1, 0, 0)}


def type_of(name, args):
    """(type id, max_length, precision, scale) of a declared type such as nvarchar(50) or decimal(10, 2)."""
    tid, length, prec, scale = TYPES.get(name.lower(), TYPES["sql_variant"])
    name = name.lower()
    if name in ("varchar", "char", "varbinary", "binary", "nvarchar", "nchar"):
        n = -1 if args and args[0].lower() == "max" else int(args[0]) if args else 1
        length = n * 2 if n > 0 and name.startswith("n") else n
    elif name in ("decimal", "numeric"):
        prec, scale = (int(args[0]) if args else 18), (int(args[1]) if len(args) > 1 else 0)
        length = 5 if prec < 10 else 9 if prec < 20 else 13 if prec < 29 else 17
    elif name in ("datetime2", "time") and args:
        scale = int(args[0])
    return tid, length, prec, scale


def parse_type(s):
    """Reads a type (with its arguments) from significant tokens: returns (name, args, rest)."""
    name, rest = ident(s[0]), s[1:]
    if len(rest) > 1 and rest[0].text == ".":
        name, rest = ident(rest[1]), rest[2:]
    args = []
    if rest and rest[0].text == "(":
        end = next(i for i, t in enumerate(rest) if t.text == ")")
        args = [t.text for t in rest[1:end] if t.text != ","]
        rest = rest[end + 1:]
    return name, args, rest


def coerce(value, type_name):
    """A value as a variable of the declared type holds it."""
    if value is None or type_name is None:
        return value
    n = type_name.lower()
    try:
        if n in ("int", "bigint", "smallint", "tinyint"):
            return int(decimal.Decimal(str(value)))
        if n == "bit":
            return 1 if int(decimal.Decimal(str(value))) else 0
        if n in ("float", "real"):
            return float(value)
        if n in ("decimal", "numeric", "money", "smallmoney"):
            return decimal.Decimal(str(value))
        if n in ("varchar", "char", "nvarchar", "nchar", "text", "ntext", "xml", "sysname"):
            return fmt(value)
    except (ValueError, decimal.InvalidOperation):
        raise SqlError(245, "Conversion failed when converting the value '%s' to data type %s." % (value, n))
    return value


def fmt(v):
    if isinstance(v, datetime.datetime):
        return v.strftime("%Y-%m-%d %H:%M:%S.%f")[:-3]
    if isinstance(v, (datetime.date, datetime.time)):
        return v.isoformat()
    if isinstance(v, uuid.UUID):
        return str(v).upper()
    return v if isinstance(v, (str, bytes)) else str(v)


def to_sqlite(v):
    if isinstance(v, bool):
        return int(v)
    if isinstance(v, decimal.Decimal):
        return float(v)
    if isinstance(v, (datetime.date, datetime.time, uuid.UUID)):
        return fmt(v)
    return v


def to_datetime(v):
    if isinstance(v, datetime.datetime):
        return v
    if isinstance(v, datetime.date):
        return datetime.datetime(v.year, v.month, v.day)
    s = str(v).strip().replace("T", " ")
    for f in ("%Y-%m-%d %H:%M:%S.%f", "%Y-%m-%d %H:%M:%S", "%Y-%m-%d %H:%M", "%Y-%m-%d"):
        try:
            return datetime.datetime.strptime(s, f)
        except ValueError:
            pass
    raise SqlError(241, "Conversion failed when converting date and/or time from character string.")


# ---------------------------------------------------------------- catalog
class Routine:
    def __init__(self, object_id, schema, name, kind, definition, params, body):
        self.object_id, self.schema, self.name, self.kind = object_id, schema, name, kind
        self.definition, self.params, self.body = definition, params, body


class Catalog:
    """What the clients created: kept in the attached SQLite database sys and mirrored here."""

    def __init__(self, sys_path):
        self.lock = threading.Lock()
        self.routines, self.objects, self.next_id = {}, {}, 245575913
        self.schemas = {"dbo": 1, "sys": 4}
        db = sqlite3.connect(sys_path)
        db.executescript("""
            CREATE TABLE objects (object_id INT, name NVARCHAR, principal_id INT, schema_id INT, parent_object_id INT,
                type CHAR, type_desc NVARCHAR, create_date DATETIME, modify_date DATETIME, is_ms_shipped BIT);
            CREATE TABLE sql_modules (object_id INT, definition NVARCHAR);
            CREATE TABLE tables (object_id INT, name NVARCHAR, schema_id INT);
            CREATE TABLE all_parameters (object_id INT, name NVARCHAR, parameter_id INT, system_type_id INT, user_type_id INT,
                max_length INT, precision INT, scale INT, is_output BIT, is_cursor_ref BIT, has_default_value BIT,
                is_xml_document BIT, default_value NVARCHAR, is_readonly BIT, is_nullable BIT);
            CREATE TABLE types (name NVARCHAR, system_type_id INT, user_type_id INT, max_length INT, precision INT, scale INT, is_nullable BIT);
            CREATE TABLE extended_properties (class INT, major_id INT, minor_id INT, name NVARCHAR, value NVARCHAR);""")
        db.executemany("INSERT INTO types VALUES (?, ?, ?, ?, ?, ?, 1)", [(n,) + (v[0], v[0]) + v[1:] for n, v in TYPES.items()])
        db.execute("INSERT INTO types VALUES ('sysname', 231, 256, 256, 0, 0, 0)")
        db.commit()
        db.close()

    def schema_id(self, schema):
        return self.schemas.setdefault(schema.lower(), max(self.schemas.values()) + 1)

    def add(self, db, schema, name, kind, type_desc, definition=None, params=(), routine=None):
        with self.lock:
            if self.find(schema, name):
                raise SqlError(2714, "There is already an object named '%s' in the database." % name)
            object_id, self.next_id = self.next_id, self.next_id + 16
            now = fmt(datetime.datetime.now())
            schema_id = self.schema_id(schema)
            db.execute("INSERT INTO sys.objects VALUES (?, ?, NULL, ?, 0, ?, ?, ?, ?, 0)", (object_id, name, schema_id, kind, type_desc, now, now))
            if kind == "U":
                db.execute("INSERT INTO sys.tables VALUES (?, ?, ?)", (object_id, name, schema_id))
            else:
                db.execute("INSERT INTO sys.sql_modules VALUES (?, ?)", (object_id, definition))
            for i, p in enumerate(params):
                tid, length, prec, scale = type_of(p["type"], p["args"])
                db.execute("INSERT INTO sys.all_parameters VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, 0, 0, 0, NULL, 0, 1)",
                           (object_id, p["name"], i if kind == "FN" else i + 1, tid, tid, length, prec, scale, int(p["output"])))
            self.objects[object_id] = (schema_id, name)
            if routine:
                routine.object_id = object_id
                self.routines[(schema.lower(), name.lower())] = routine
            return object_id

    def find(self, schema, name):
        return next((n for s, n in self.objects.values() if s == self.schemas.get(schema.lower()) and n.lower() == name.lower()), None)

    def routine(self, schema, name):
        return self.routines.get((schema.lower(), name.lower()))

    def object_name(self, object_id):
        return self.objects.get(object_id, (None, None))[1]

    def schema_name(self, schema_id):
        return next((n for n, i in self.schemas.items() if i == schema_id), None)


class SqlError(Exception):
    def __init__(self, number, message):
        super().__init__(message)
        self.number, self.message = number, message


def parse_routine_params(toks):
    """@name type[(n)] [= default] [OUT|OUTPUT] [READONLY], separated by commas."""
    params = []
    for part in split_top(toks):
        s = sig(part)
        name, rest = s[0].text, s[1:]
        if rest and rest[0].up == "AS":
            rest = rest[1:]
        type_name, args, rest = parse_type(rest)
        output = any(t.up in ("OUT", "OUTPUT") for t in rest)
        default = None
        if rest and rest[0].text == "=":
            default = [t for t in rest[1:] if t.up not in ("OUT", "OUTPUT", "READONLY", "VARYING")]
        params.append({"name": name, "type": type_name, "args": args, "output": output, "default": default})
    return params


# ---------------------------------------------------------------- the SQL session
DATEPARTS = {"year": "year", "yy": "year", "yyyy": "year", "month": "month", "mm": "month", "m": "month",
             "day": "day", "dd": "day", "d": "day", "hour": "hour", "hh": "hour", "minute": "minute", "mi": "minute",
             "n": "minute", "second": "second", "ss": "second", "s": "second", "millisecond": "millisecond", "ms": "millisecond"}
SECONDS = {"day": 86400, "hour": 3600, "minute": 60, "second": 1, "millisecond": 0.001}


def dateadd(part, n, d):
    if n is None or d is None:
        return None
    part, d, n = DATEPARTS[part.lower()], to_datetime(d), int(n)
    if part in ("year", "month"):
        months = d.month - 1 + n * (12 if part == "year" else 1)
        year, month = d.year + months // 12, months % 12 + 1
        day = min(d.day, [31, 29 if year % 4 == 0 and (year % 100 or year % 400 == 0) else 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31][month - 1])
        return fmt(d.replace(year=year, month=month, day=day))
    return fmt(d + datetime.timedelta(seconds=n * SECONDS[part]))


def datediff(part, a, b):
    if a is None or b is None:
        return None
    part, a, b = DATEPARTS[part.lower()], to_datetime(a), to_datetime(b)
    if part in ("year", "month"):
        return (b.year - a.year) * (1 if part == "year" else 12) + (0 if part == "year" else b.month - a.month)
    epoch = datetime.datetime(1900, 1, 1)
    unit = SECONDS[part]
    return int((b - epoch).total_seconds() // unit - (a - epoch).total_seconds() // unit)


class Session:
    def __init__(self, server, database, address):
        self.catalog, self.database = server.catalog, database or "master"
        db = sqlite3.connect(server.db_path, isolation_level=None, check_same_thread=False, timeout=30, detect_types=sqlite3.PARSE_DECLTYPES)
        db.execute("ATTACH DATABASE ? AS sys", (server.sys_path,))
        props = {"net_transport": "TCP", "protocol_type": "TSQL", "auth_scheme": "SQL", "local_net_address": address[0], "local_tcp_port": address[1]}
        for name, n, fn in [("GETDATE", 0, lambda: fmt(datetime.datetime.now())), ("GETUTCDATE", 0, lambda: fmt(datetime.datetime.utcnow())),
                            ("DATEADD", 3, dateadd), ("DATEDIFF", 3, datediff), ("DB_NAME", 0, lambda: self.database),
                            ("OBJECT_NAME", 1, self.catalog.object_name), ("SCHEMA_NAME", 1, self.catalog.schema_name),
                            ("CONNECTIONPROPERTY", 1, props.get)]:
            db.create_function(name, n, fn)
        self.db = db

    # -- translation of one statement to SQLite
    def translate(self, toks, variables):
        toks = self.inline_functions(toks)
        s = sig(toks)
        nxt, after = dict(zip(map(id, s), s[1:])), dict(zip(map(id, s), s[2:]))
        out, used, replace = [], set(), {}
        for t in toks:
            n, n2 = nxt.get(id(t)), after.get(id(t))
            if id(t) in replace:
                out.append(replace[id(t)])
            elif t.kind == "str" and t.text[0] in "Nn":
                out.append(t.text[1:])
            elif t.kind == "sysvar":
                out.append({"@@VERSION": "'%s'" % VERSION, "@@SERVERNAME": "'%s'" % SERVER_NAME, "@@ROWCOUNT": "changes()",
                            "@@IDENTITY": "last_insert_rowid()"}.get(t.text.upper(), "NULL"))
            elif t.kind == "var":
                name = t.text[1:].lower()
                if name not in variables:
                    raise SqlError(137, 'Must declare the scalar variable "%s".' % t.text)
                used.add(name)
                out.append("@" + name)
            elif t.text.upper() in ("DBO", "[DBO]") and n is not None and n.text == ".":
                replace[id(n)] = ""
            elif t.up == "ISNULL" and n is not None and n.text == "(":
                out.append("IFNULL")
            elif t.up in ("DATEADD", "DATEDIFF") and n is not None and n.text == "(" and n2 is not None and n2.kind == "word":
                out.append(t.text)
                replace[id(n2)] = "'%s'" % n2.text
            elif t.kind == "hex":
                out.append("X'%s'" % t.text[2:])
            else:
                out.append(t.text)
        sql = self.order_by_aliases("".join(out))
        return sql, {n: to_sqlite(variables[n]) for n in used}

    def inline_functions(self, toks):
        """A call of a scalar or inline table function becomes its RETURN expression or query with the arguments in place."""
        s = [i for i, t in enumerate(toks) if t.kind not in ("ws", "cm")]
        for k, i in enumerate(s):
            routine, end = None, k
            if k + 3 < len(s) and toks[s[k + 1]].text == "." and toks[s[k + 3]].text == "(":
                routine, end = self.catalog.routine(ident(toks[i]), ident(toks[s[k + 2]])), k + 3
            if routine is None or routine.kind not in ("FN", "IF"):
                continue
            depth, close = 0, None
            for j in s[end:]:
                depth += (toks[j].text == "(") - (toks[j].text == ")")
                if depth == 0:
                    close = j
                    break
            args = split_top(toks[s[end] + 1:close])
            params = routine.params[1:] if routine.kind == "FN" else routine.params
            values = {}
            for n, p in enumerate(params):
                arg = args[n] if n < len(args) else None
                if arg is None or sig(arg)[0].up == "DEFAULT":
                    arg = p["default"] or [Tok("word", "NULL")]
                values[p["name"].lower()] = "(" + text(arg) + ")"
            body = "".join(values.get(t.text.lower(), t.text) if t.kind == "var" else t.text for t in routine.body)
            return self.inline_functions(toks[:i] + tokens("(" + body + ")") + toks[close + 1:])
        return toks

    def order_by_aliases(self, sql):
        """SQLite orders a UNION only by its result columns: an ORDER BY expression of the first SELECT becomes its alias."""
        toks = tokens(sql)
        s, depth, top = sig(toks), 0, []
        for t in s:
            depth += (t.text == "(") - (t.text == ")")
            if depth == 0:
                top.append(t)
        ups = [t.up for t in top]
        if "UNION" not in ups or "ORDER" not in ups:
            return sql
        first = s[1:s.index(next(t for t in top if t.up == "FROM"))]
        aliases = {}
        for item in split_top(first):
            item = sig(item)
            if len(item) > 2 and item[-2].up == "AS":
                aliases[text(item[:-2]).replace(" ", "").lower()] = item[-1].text
        order = top[len(top) - 1 - ups[::-1].index("ORDER")]
        by = toks.index(top[top.index(order) + 1])
        terms = [text(term).strip() for term in split_top(toks[by + 1:])]
        return text(toks[:toks.index(order)]) + "ORDER BY " + ", ".join(aliases.get(t.replace(" ", "").lower(), t) for t in terms)

    def query(self, toks, variables):
        sql, params = self.translate(toks, variables)
        try:
            cur = self.db.execute(sql, params)
            rows = cur.fetchall() if cur.description else None
        except sqlite3.Error as e:
            msg = str(e)
            m = re.match(r"no such (table|function|column): (.*)", msg)
            if m:
                raise SqlError({"table": 208, "function": 195, "column": 207}[m.group(1)],
                               {"table": "Invalid object name '%s'.", "function": "'%s' is not a recognized built-in function name.",
                                "column": "Invalid column name '%s'."}[m.group(1)] % m.group(2))
            raise SqlError(102, msg)
        return cur, rows

    def value(self, toks, variables):
        cur, rows = self.query(tokens("SELECT " + " ".join(t.text for t in sig(toks))), variables)
        return rows[0][0] if rows else None

    # -- statements
    def run(self, stmts, variables, out, in_proc):
        """Runs statements; returns the value of RETURN, or None."""
        done = DONEINPROC if in_proc else DONE
        for toks in stmts:
            s = strip_begin_end(toks)
            if not s:
                continue
            first = s[0].up
            if first == "DECLARE":
                for part in split_top(s[1:]):
                    p = sig(part)
                    type_name, args, rest = parse_type(p[2:] if len(p) > 1 and p[1].up == "AS" else p[1:])
                    variables[p[0].text[1:].lower()] = None
                    if rest and rest[0].text == "=":
                        variables[p[0].text[1:].lower()] = coerce(self.value(rest[1:], variables), type_name)
                    self.types[p[0].text[1:].lower()] = type_name
            elif first == "SET":
                if len(s) > 2 and s[1].kind == "var" and s[2].text == "=":
                    name = s[1].text[1:].lower()
                    if name not in variables:
                        raise SqlError(137, 'Must declare the scalar variable "%s".' % s[1].text)
                    variables[name] = coerce(self.value(s[3:], variables), self.types.get(name))
            elif first == "RETURN":
                return self.value(s[1:], variables) if len(s) > 1 else 0
            elif first == "CREATE" and len(s) > 1 and s[1].up in ("PROC", "PROCEDURE", "FUNCTION"):
                self.create_routine(toks)
            elif first == "SELECT" and len(s) > 2 and s[1].kind == "var" and s[2].text == "=":
                self.select_assign(s, variables)
            else:
                if first == "CREATE" and s[1].up == "TABLE":
                    self.create_table(toks, s, variables)
                    continue
                cur, rows = self.query(toks, variables)
                if rows is not None:
                    out += result_set(cur.description, rows) + done_token(done, 0x11, 0xC1, len(rows))
                elif first in ("INSERT", "UPDATE", "DELETE"):
                    out += done_token(done, 0x11, {"INSERT": 0xC3, "UPDATE": 0xC5, "DELETE": 0xC4}[first], cur.rowcount)
        return None

    def select_assign(self, s, variables):
        end = len(s)
        depth = 0
        for i, t in enumerate(s):
            depth += (t.text == "(") - (t.text == ")")
            if depth == 0 and t.up in ("FROM", "WHERE", "GROUP", "ORDER", "UNION"):
                end = i
                break
        items = split_top(s[1:end])
        names = [sig(item)[0].text[1:].lower() for item in items]
        select = [Tok("word", "SELECT"), Tok("ws", " ")]
        for n, item in enumerate(items):
            select += ([Tok("op", ",")] if n else []) + sig(item)[2:]
        cur, rows = self.query(sum(([t, Tok("ws", " ")] for t in select + s[end:]), []), variables)
        for row in rows[-1:]:
            for name, v in zip(names, row):
                variables[name] = coerce(v, self.types.get(name))

    def create_table(self, toks, s, variables):
        schema, name, _ = parse_name(s[2:])
        sql = re.sub(r"\b\w+\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s*(NOT\s+NULL\s+)?PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", text(toks), flags=re.I)
        if self.catalog.find(schema, name):
            raise SqlError(2714, "There is already an object named '%s' in the database." % name)
        self.query(tokens(sql), variables)
        self.catalog.add(self.db, schema, name, "U", "USER_TABLE")

    def create_routine(self, toks):
        definition = text(toks).strip()
        s = sig(toks)
        kind_word = s[1].up
        schema, name, rest = parse_name(s[2:])
        depth, as_at = 0, None
        for i, t in enumerate(rest):
            depth += (t.text == "(") - (t.text == ")")
            if depth == 0 and t.up == "AS":
                as_at = i
                break
        head, body = rest[:as_at], strip_begin_end(rest[as_at + 1:])
        if kind_word == "FUNCTION":
            at = [t.up for t in head].index("RETURNS")
            params = parse_routine_params(head[1:at - 1] if head[0].text == "(" else head[:at])
            returns = head[at + 1:]
            if not body or body[0].up != "RETURN":
                raise SqlError(102, "Only a function whose body is a single RETURN is supported by this stand-in.")
            if returns[0].up == "TABLE":
                kind, type_desc = "IF", "SQL_INLINE_TABLE_VALUED_FUNCTION"
            else:
                kind, type_desc = "FN", "SQL_SCALAR_FUNCTION"
                type_name, args, _ = parse_type(returns)
                params = [{"name": "", "type": type_name, "args": args, "output": True, "default": None}] + params
            body = body[1:]
        else:
            if head and head[0].text == "(" and head[-1].text == ")":
                head = head[1:-1]
            params = parse_routine_params(head)
            kind, type_desc = "P", "SQL_STORED_PROCEDURE"
        spaced = sum(([t, Tok("ws", " ")] for t in body), [])
        routine = Routine(0, schema, name, kind, definition, params, spaced)
        self.catalog.add(self.db, schema, name, kind, type_desc, definition, params, routine)

    # -- requests
    def batch(self, sql, out):
        self.types = {}
        self.run(split_statements(sql), {}, out, False)
        out += done_token(DONE, 0, 0, 0)

    def rpc(self, name, params, out):
        """params: list of (name, status, typeinfo, value)."""
        self.types = {}
        if name == 10 or (isinstance(name, str) and name.lower().strip("[]") == "sp_executesql"):
            stmt = params[0][3] if params else ""
            variables = {}
            if len(params) > 1:
                for p in parse_routine_params(tokens(params[1][3] or "")):
                    self.types[p["name"][1:].lower()] = p["type"]
                    variables[p["name"][1:].lower()] = None
            for pname, status, ti, value in params[2:]:
                variables[pname[1:].lower()] = value
            self.run(split_statements(stmt), variables, out, True)
            status = 0
        else:
            schema, pname, _ = parse_name(tokens(name))
            routine = self.catalog.routine(schema, pname)
            if routine is None or routine.kind != "P":
                raise SqlError(2812, "Could not find stored procedure '%s'." % name)
            variables = {}
            for p in routine.params:
                self.types[p["name"][1:].lower()] = p["type"]
                variables[p["name"][1:].lower()] = None
            for pname, status, ti, value in params:
                variables[pname[1:].lower()] = value
            status = self.run(split_statements(text(routine.body)), variables, out, True) or 0
        out += struct.pack("<Bi", 0x79, int(status))
        for ordinal, (pname, pstatus, ti, value) in enumerate(params):
            if pstatus & 1:
                out += b"\xAC" + struct.pack("<H", ordinal) + bvarchar(pname) + b"\x01" + struct.pack("<IH", 0, 1) + ti_bytes(ti) + value_bytes(ti, variables.get(pname[1:].lower()))
        out += done_token(DONEPROC, 0, 0xE0, 0)


# ---------------------------------------------------------------- TDS encoding
DONE, DONEPROC, DONEINPROC = 0xFD, 0xFE, 0xFF
FIXED = {0x30: (0x26, 1), 0x34: (0x26, 2), 0x38: (0x26, 4), 0x7F: (0x26, 8), 0x32: (0x68, 1), 0x3B: (0x6D, 4), 0x3E: (0x6D, 8),
         0x3D: (0x6F, 8), 0x3A: (0x6F, 4), 0x3C: (0x6E, 8), 0x7A: (0x6E, 4), 0x1F: (0x26, 4)}
BYTELEN = (0x26, 0x68, 0x6D, 0x6E, 0x6F, 0x24)
STRINGS = (0xA7, 0xAF, 0xE7, 0xEF)
BINARIES = (0xA5, 0xAD)
EPOCH = datetime.datetime(1900, 1, 1)
DAY_ONE = datetime.datetime(1, 1, 1)


def bvarchar(s):
    s = s or ""
    return bytes([len(s)]) + s.encode("utf-16-le")


def usvarchar(s):
    return struct.pack("<H", len(s)) + s.encode("utf-16-le")


def done_token(token, status, cmd, count):
    return struct.pack("<BHHQ", token, status, cmd, count)


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def unpack(self, f):
        return struct.unpack(f, self.take(struct.calcsize(f)))[0]

    def bvarchar(self):
        return self.take(2 * self.unpack("<B")).decode("utf-16-le")

    def plp(self):
        if self.unpack("<Q") == 0xFFFFFFFFFFFFFFFF:
            return None
        chunks = []
        while True:
            n = self.unpack("<I")
            if not n:
                return b"".join(chunks)
            chunks.append(self.take(n))


def read_typeinfo(r):
    t = r.unpack("<B")
    if t in FIXED:
        return {"t": FIXED[t][0], "len": FIXED[t][1]}
    ti = {"t": t}
    if t in BYTELEN:
        ti["len"] = r.unpack("<B")
    elif t in (0x6A, 0x6C):
        ti["len"], ti["prec"], ti["scale"] = r.take(3)
    elif t in (0x29, 0x2A, 0x2B):
        ti["scale"] = r.unpack("<B")
    elif t in STRINGS + BINARIES:
        ti["len"] = r.unpack("<H")
        if t in STRINGS:
            r.take(5)
    elif t == 0xF1:
        if r.unpack("<B"):
            r.bvarchar(), r.bvarchar(), r.take(2 * r.unpack("<H"))
    elif t != 0x28:
        raise SqlError(8009, "The stand-in does not read TDS type 0x%02X." % t)
    return ti


def read_value(r, ti):
    t = ti["t"]
    if t in STRINGS + BINARIES + (0xF1,):
        if t == 0xF1 or ti["len"] == 0xFFFF:
            data = r.plp()
        else:
            n = r.unpack("<H")
            data = None if n == 0xFFFF else r.take(n)
        if data is None or t in BINARIES:
            return data
        return data.decode("utf-16-le" if t in (0xE7, 0xEF, 0xF1) else "cp1252").lstrip("\ufeff")
    n = r.unpack("<B")
    if n == 0:
        return None
    data = r.take(n)
    if t == 0x26:
        return int.from_bytes(data, "little", signed=n > 1)
    if t == 0x68:
        return bool(data[0])
    if t == 0x6D:
        return struct.unpack("<f" if n == 4 else "<d", data)[0]
    if t == 0x6E:
        m = struct.unpack("<i", data)[0] if n == 4 else (struct.unpack("<i", data[:4])[0] << 32) | struct.unpack("<I", data[4:])[0]
        return decimal.Decimal(m).scaleb(-4)
    if t == 0x6F:
        if n == 4:
            days, minutes = struct.unpack("<HH", data)
            return EPOCH + datetime.timedelta(days=days, minutes=minutes)
        days, ticks = struct.unpack("<iI", data)
        return EPOCH + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))
    if t == 0x24:
        return uuid.UUID(bytes_le=data)
    if t in (0x6A, 0x6C):
        v = decimal.Decimal(int.from_bytes(data[1:], "little")).scaleb(-ti["scale"])
        return v if data[0] else -v
    if t == 0x28:
        return (DAY_ONE + datetime.timedelta(days=int.from_bytes(data, "little"))).date()
    if t in (0x29, 0x2A):
        size = n - 3 if t == 0x2A else n
        ticks = int.from_bytes(data[:size], "little") * 10 ** (7 - ti["scale"])
        moment = datetime.timedelta(microseconds=ticks // 10)
        if t == 0x29:
            return (DAY_ONE + moment).time()
        return DAY_ONE + datetime.timedelta(days=int.from_bytes(data[size:], "little")) + moment
    raise SqlError(8009, "The stand-in does not read TDS type 0x%02X." % t)


def ti_bytes(ti):
    t = ti["t"]
    if t in BYTELEN:
        return bytes([t, ti["len"]])
    if t in (0x6A, 0x6C):
        return bytes([t, ti["len"], ti["prec"], ti["scale"]])
    if t in (0x29, 0x2A, 0x2B):
        return bytes([t, ti["scale"]])
    if t in STRINGS:
        return struct.pack("<BH", t, ti["len"]) + COLLATION
    if t in BINARIES:
        return struct.pack("<BH", t, ti["len"])
    if t == 0xF1:
        return bytes([t, 0])
    return bytes([t])


def plp(data):
    return struct.pack("<Q", len(data)) + (struct.pack("<I", len(data)) + data if data else b"") + b"\0\0\0\0"


def value_bytes(ti, v):
    t = ti["t"]
    if t in STRINGS + BINARIES + (0xF1,):
        if v is None:
            return struct.pack("<Q", 0xFFFFFFFFFFFFFFFF) if t == 0xF1 or ti["len"] == 0xFFFF else b"\xFF\xFF"
        if t in BINARIES:
            data = v if isinstance(v, bytes) else str(v).encode()
        else:
            data = fmt(v).encode("utf-16-le" if t in (0xE7, 0xEF, 0xF1) else "cp1252", "replace")
        if t == 0xF1 or ti["len"] == 0xFFFF:
            return plp(data)
        data = data[:ti["len"]]
        return struct.pack("<H", len(data)) + data
    if v is None:
        return b"\0"
    try:
        if t == 0x26:
            data = int(decimal.Decimal(str(int(v) if isinstance(v, bool) else v))).to_bytes(ti["len"], "little", signed=ti["len"] > 1)
        elif t == 0x68:
            data = bytes([1 if (int(v) if isinstance(v, str) else v) else 0])
        elif t == 0x6D:
            data = struct.pack("<f" if ti["len"] == 4 else "<d", float(v))
        elif t == 0x6E:
            m = int(decimal.Decimal(str(v)).scaleb(4))
            data = struct.pack("<i", m) if ti["len"] == 4 else struct.pack("<iI", m >> 32, m & 0xFFFFFFFF)
        elif t == 0x6F:
            d = to_datetime(v)
            days, rest = divmod(d - EPOCH, datetime.timedelta(days=1))
            if ti["len"] == 4:
                data = struct.pack("<HH", days, rest.seconds // 60)
            else:
                ticks = round(rest.total_seconds() * 300)
                data = struct.pack("<iI", days + ticks // 25920000, ticks % 25920000)
        elif t == 0x24:
            data = (v if isinstance(v, uuid.UUID) else uuid.UUID(str(v))).bytes_le
        elif t in (0x6A, 0x6C):
            m = int(decimal.Decimal(str(v)).scaleb(ti["scale"]).to_integral_value())
            data = bytes([m >= 0]) + abs(m).to_bytes(ti["len"] - 1, "little")
        elif t == 0x28:
            data = (to_datetime(v) - DAY_ONE).days.to_bytes(3, "little")
        elif t == 0x2A:
            d = to_datetime(v)
            size = 3 if ti["scale"] <= 2 else 4 if ti["scale"] <= 4 else 5
            ticks = ((d.hour * 3600 + d.minute * 60 + d.second) * 10 ** 7 + d.microsecond * 10) // 10 ** (7 - ti["scale"])
            data = ticks.to_bytes(size, "little") + (d - DAY_ONE).days.to_bytes(3, "little")
        else:
            raise SqlError(8009, "The stand-in does not write TDS type 0x%02X." % t)
    except (ValueError, decimal.InvalidOperation, OverflowError):
        raise SqlError(8114, "Error converting data type of the value '%s'." % (v,))
    return bytes([len(data)]) + data


def column_type(values):
    """The TDS type of a result column, from the values that SQLite gave."""
    vals = [v for v in values if v is not None]
    if all(isinstance(v, bool) for v in vals) and vals:
        return {"t": 0x68, "len": 1}
    if all(isinstance(v, int) and not isinstance(v, bool) for v in vals):
        return {"t": 0x26, "len": 4 if all(-2 ** 31 <= v < 2 ** 31 for v in vals) else 8}
    if all(isinstance(v, (int, float)) for v in vals):
        return {"t": 0x6D, "len": 8}
    if all(isinstance(v, datetime.datetime) or isinstance(v, str) and DT_RE.match(v) for v in vals):
        return {"t": 0x6F, "len": 8}
    big = any(len(v if isinstance(v, (str, bytes)) else str(v)) > 4000 for v in vals)
    if all(isinstance(v, bytes) for v in vals):
        return {"t": 0xA5, "len": 0xFFFF if big else 8000}
    return {"t": 0xE7, "len": 0xFFFF if big else 8000}


def result_set(description, rows):
    types = [column_type([row[i] for row in rows]) for i in range(len(description))]
    out = bytearray(struct.pack("<BH", 0x81, len(description)))
    for d, ti in zip(description, types):
        name = d[0] if not re.search(r"^@|^[\d.]+$|[()'+*/-]", d[0]) else ""
        out += struct.pack("<IH", 0, 0x0001 | 0x0008) + ti_bytes(ti) + bvarchar(name)
    for row in rows:
        out += b"\xD1"
        for ti, v in zip(types, row):
            out += value_bytes(ti, v)
    return out


def error_token(number, message, proc=""):
    body = struct.pack("<iBB", number, 1, 16) + usvarchar(message) + bvarchar(SERVER_NAME) + bvarchar(proc) + struct.pack("<i", 1)
    return b"\xAA" + struct.pack("<H", len(body)) + body


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return b"\xE3" + struct.pack("<H", len(body)) + body


# ---------------------------------------------------------------- the server
class Handler(socketserver.BaseRequestHandler):
    def read_message(self):
        data, kind = b"", None
        while True:
            header = self.recv_exact(8)
            if header is None:
                return None, None
            kind, status, length = header[0], header[1], struct.unpack(">H", header[2:4])[0]
            data += self.recv_exact(length - 8) or b""
            if status & 0x01:
                return kind, data

    def recv_exact(self, n):
        buf = b""
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                return None
            buf += chunk
        return buf

    def send(self, data, size=4096):
        chunks = [data[i:i + size - 8] for i in range(0, len(data), size - 8)] or [b""]
        for n, chunk in enumerate(chunks):
            last = n == len(chunks) - 1
            self.request.sendall(struct.pack(">BBHHBB", 0x04, 1 if last else 0, len(chunk) + 8, 51, (n + 1) % 256, 0) + chunk)

    def handle(self):
        session = None
        while True:
            kind, data = self.read_message()
            if kind is None:
                return
            if kind == 0x12:  # PRELOGIN: version, no encryption, no instance, no thread id, no MARS
                options = [(0, struct.pack(">IH", 0x0E000FA0, 0)), (1, b"\x02"), (2, b"\x00"), (3, b""), (4, b"\x00")]
                offset, head, body = 5 * len(options) + 1, b"", b""
                for token, value in options:
                    head += struct.pack(">BHH", token, offset + len(body), len(value))
                    body += value
                self.send(head + b"\xFF" + body)
            elif kind == 0x10:  # LOGIN7
                packet_size = struct.unpack("<I", data[8:12])[0]
                ib, cch = struct.unpack("<HH", data[68:72])
                database = data[ib:ib + 2 * cch].decode("utf-16-le") or "master"
                session = Session(self.server, database, self.request.getsockname())
                out = envchange(1, bvarchar(database), bvarchar("master"))
                out += envchange(7, bytes([5]) + COLLATION, b"\x00")
                ack = b"\x01\x74\x00\x00\x04" + bvarchar("Microsoft SQL Server") + bytes([14, 0, 0x0F, 0xA0])
                out += b"\xAD" + struct.pack("<H", len(ack)) + ack
                out += envchange(4, bvarchar(str(packet_size)), bvarchar("4096"))
                self.send(out + done_token(DONE, 0, 0, 0))
            elif kind == 0x06:  # ATTENTION
                self.send(done_token(DONE, 0x0020, 0, 0))
            else:
                out = bytearray()
                try:
                    if session is None or kind not in (0x01, 0x03):
                        raise SqlError(40000, "This SQL Server stand-in does not take requests of type 0x%02X." % kind)
                    r = Reader(data)
                    r.take(r.unpack("<I") - 4)  # ALL_HEADERS
                    if kind == 0x01:
                        session.batch(r.data[r.pos:].decode("utf-16-le"), out)
                    else:
                        n = r.unpack("<H")
                        name = r.unpack("<H") if n == 0xFFFF else r.take(2 * n).decode("utf-16-le")
                        r.take(2)
                        params = []
                        while r.pos < len(r.data) and r.data[r.pos] not in (0x80, 0xFF):
                            pname, status = r.bvarchar(), r.unpack("<B")
                            ti = read_typeinfo(r)
                            params.append((pname, status, ti, read_value(r, ti)))
                        session.rpc(name, params, out)
                except SqlError as e:
                    out += error_token(e.number, e.message) + done_token(DONEPROC if kind == 0x03 else DONE, 0x0002, 0, 0)
                self.send(bytes(out))


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    parser = argparse.ArgumentParser(description="A SQL Server stand-in on SQLite, for tests.")
    parser.add_argument("--port", type=int, default=14330)
    args = parser.parse_args()
    folder = tempfile.mkdtemp(prefix="sqlserver-stand-in-")
    sqlite3.register_converter("BIT", lambda b: bool(int(b)))
    for name in ("DATETIME", "DATETIME2", "SMALLDATETIME", "DATE"):
        sqlite3.register_converter(name, lambda b: to_datetime(b.decode()))
    server = Server(("127.0.0.1", args.port), Handler)
    server.db_path, server.sys_path = os.path.join(folder, "main.db"), os.path.join(folder, "sys.db")
    server.catalog = Catalog(server.sys_path)
    for path in (server.db_path, server.sys_path):
        sqlite3.connect(path).execute("PRAGMA journal_mode=WAL").fetchall()
    signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
    print("SQL Server stand-in listening on 127.0.0.1,%d" % args.port, flush=True)
    try:
        server.serve_forever()
    finally:
        shutil.rmtree(folder, ignore_errors=True)


if __name__ == "__main__":
    main()
