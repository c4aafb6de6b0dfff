// Stand-in for SQL Server: the PostgreSQL functions, aggregates and catalog views created with the
// database, so translated T-SQL keeps SQL Server's meaning and result types (SUM of int stays int,
// DATEDIFF counts boundaries, OBJECT_ID/COL_LENGTH/sys.indexes answer from the catalogs, ...).
namespace SqlServerStandIn;

/// <summary>
/// OBJECT_ID here drops any schema prefix, looks only in the public schema, and gives NULL for any
/// type code other than U or V, whereas SQL Server looks in the named schema and also finds
/// procedures, functions and other objects. sys.indexes gives each index's PostgreSQL oid as
/// index_id, where SQL Server numbers a table's indexes from 1 (1 for the clustered one) and lists
/// a heap as 0. DATEPART(weekday) is always Sunday = 1, while SQL Server's follows SET DATEFIRST.
/// GETDATE rounds to whole milliseconds, not to datetime's steps of 1/300 second.
/// </summary>
public static class PgSetup
{
    /// <summary>
    /// Without ICU, tsql_ci is a copy of "C", so comparisons become case-sensitive, unlike SQL
    /// Server's case-insensitive default collation. tsql_like hands its pattern to ILIKE as it is,
    /// where [ ] are plain characters, whereas SQL Server's LIKE reads [a-c] as a set of
    /// characters. json_value splits the path on dots only, so $.items[0] looks for a key named
    /// items[0], and a strict path that is missing gives NULL where SQL Server raises an error.
    /// tsum(real) stays real, where SQL Server's SUM of real returns float.
    /// </summary>
    public const string Sql = """
CREATE SCHEMA IF NOT EXISTS sys;

-- 'dbo.Name', '[dbo].[Name]' or 'Name' -> the folded PostgreSQL name
CREATE OR REPLACE FUNCTION tsql_name(n text) RETURNS text LANGUAGE sql IMMUTABLE AS
$$ SELECT lower(regexp_replace(regexp_replace(n COLLATE "C", '^.*[.]', ''), '[\[\]"]', '', 'g')) $$;

CREATE OR REPLACE FUNCTION object_id(n text, t text DEFAULT NULL) RETURNS integer LANGUAGE sql STABLE AS $$
  SELECT c.oid::integer FROM pg_class c
  WHERE c.relnamespace = 'public'::regnamespace AND c.relname = tsql_name(n)
    AND CASE upper(trim(coalesce(t, ''))) WHEN 'U' THEN c.relkind IN ('r', 'p') WHEN 'V' THEN c.relkind = 'v'
        WHEN '' THEN c.relkind IN ('r', 'p', 'v') ELSE false END
  LIMIT 1 $$;

CREATE OR REPLACE FUNCTION col_length(tbl text, col text) RETURNS smallint LANGUAGE sql STABLE AS $$
  SELECT (CASE WHEN a.attlen > 0 THEN a.attlen WHEN a.atttypmod > 4 THEN (a.atttypmod - 4) * 2 ELSE -1 END)::smallint
  FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid
  WHERE c.relnamespace = 'public'::regnamespace AND c.relname = tsql_name(tbl)
    AND a.attname = tsql_name(col) AND a.attnum > 0 AND NOT a.attisdropped $$;

CREATE OR REPLACE VIEW sys.indexes AS
  SELECT i.indrelid::integer AS object_id, i.indexrelid::integer AS index_id,
         coalesce(obj_description(i.indexrelid, 'pg_class'), c.relname)::varchar(128) AS name,
         i.indisunique::int::smallint AS is_unique, i.indisprimary::int::smallint AS is_primary_key
  FROM pg_index i JOIN pg_class c ON c.oid = i.indexrelid
  WHERE c.relnamespace = 'public'::regnamespace;

CREATE OR REPLACE FUNCTION db_name() RETURNS varchar LANGUAGE sql STABLE AS $$ SELECT current_database()::varchar $$;

-- GETDATE and friends: one value per statement, in the session's (the stand-in machine's) time zone
CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp LANGUAGE sql STABLE AS $$ SELECT statement_timestamp()::timestamp(3) $$;
CREATE OR REPLACE FUNCTION sysdatetime() RETURNS timestamp LANGUAGE sql STABLE AS $$ SELECT statement_timestamp()::timestamp $$;
CREATE OR REPLACE FUNCTION getutcdate() RETURNS timestamp LANGUAGE sql STABLE AS $$ SELECT (statement_timestamp() AT TIME ZONE 'UTC')::timestamp(3) $$;
CREATE OR REPLACE FUNCTION sysutcdatetime() RETURNS timestamp LANGUAGE sql STABLE AS $$ SELECT statement_timestamp() AT TIME ZONE 'UTC' $$;

CREATE OR REPLACE FUNCTION dateadd(p text, n numeric, d timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE p
    WHEN 'year' THEN d + make_interval(years => trunc(n)::int)
    WHEN 'quarter' THEN d + make_interval(months => 3 * trunc(n)::int)
    WHEN 'month' THEN d + make_interval(months => trunc(n)::int)
    WHEN 'week' THEN d + make_interval(weeks => trunc(n)::int)
    WHEN 'hour' THEN d + trunc(n) * interval '1 hour'
    WHEN 'minute' THEN d + trunc(n) * interval '1 minute'
    WHEN 'second' THEN d + trunc(n) * interval '1 second'
    WHEN 'millisecond' THEN d + trunc(n) * interval '1 millisecond'
    ELSE d + make_interval(days => trunc(n)::int) END $$;

-- DATEDIFF counts the boundaries of the part crossed between the two values
CREATE OR REPLACE FUNCTION datediff(p text, a timestamp, b timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
  SELECT (CASE p
    WHEN 'year' THEN extract(year FROM b) - extract(year FROM a)
    WHEN 'quarter' THEN (extract(year FROM b) * 4 + extract(quarter FROM b)) - (extract(year FROM a) * 4 + extract(quarter FROM a))
    WHEN 'month' THEN (extract(year FROM b) * 12 + extract(month FROM b)) - (extract(year FROM a) * 12 + extract(month FROM a))
    WHEN 'week' THEN ((b::date - extract(dow FROM b)::int) - (a::date - extract(dow FROM a)::int)) / 7
    WHEN 'hour' THEN (extract(epoch FROM date_trunc('hour', b)) - extract(epoch FROM date_trunc('hour', a))) / 3600
    WHEN 'minute' THEN (extract(epoch FROM date_trunc('minute', b)) - extract(epoch FROM date_trunc('minute', a))) / 60
    WHEN 'second' THEN extract(epoch FROM date_trunc('second', b)) - extract(epoch FROM date_trunc('second', a))
    WHEN 'millisecond' THEN floor(extract(epoch FROM b) * 1000) - floor(extract(epoch FROM a) * 1000)
    ELSE b::date - a::date END)::integer $$;

CREATE OR REPLACE FUNCTION datepart(p text, d timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE p WHEN 'weekday' THEN extract(dow FROM d)::int + 1 WHEN 'dayofyear' THEN extract(doy FROM d)::int
    WHEN 'millisecond' THEN floor(extract(milliseconds FROM d))::int % 1000
    ELSE floor(date_part(p, d))::int END $$;
CREATE OR REPLACE FUNCTION datepart(p text, d time) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE p WHEN 'millisecond' THEN floor(extract(milliseconds FROM d))::int % 1000 ELSE floor(date_part(p, d))::int END $$;

CREATE OR REPLACE FUNCTION datetimefromparts(y int, m int, d int, h int, mi int, s int, ms int) RETURNS timestamp LANGUAGE sql IMMUTABLE AS
$$ SELECT make_timestamp(y, m, d, h, mi, s + ms / 1000.0) $$;

-- Character columns compare as SQL Server's default collation does: case-insensitively (COLLATE tsql_ci
-- on every character column), and LIKE ignores case too (translated to the operators ~~~ and !~~~)
DO $$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_collation WHERE collname = 'tsql_ci') THEN
    IF EXISTS (SELECT 1 FROM pg_collation WHERE collname = 'und-x-icu') THEN
      CREATE COLLATION tsql_ci (provider = icu, locale = 'und-u-ks-level2', deterministic = false);
    ELSE
      CREATE COLLATION tsql_ci FROM "C";
    END IF;
  END IF;
END $$;
CREATE OR REPLACE FUNCTION tsql_like(a text, b text) RETURNS boolean LANGUAGE sql IMMUTABLE AS
$$ SELECT (a COLLATE "C") ILIKE (b COLLATE "C") $$;
DO $$ BEGIN
  IF EXISTS (SELECT 1 FROM pg_collation WHERE collname = 'und-x-icu') THEN
    CREATE OR REPLACE FUNCTION tsql_like(a text, b text) RETURNS boolean LANGUAGE sql IMMUTABLE AS
    'SELECT (a COLLATE "und-x-icu") ILIKE (b COLLATE "und-x-icu")';
  END IF;
  IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '~~~') THEN
    CREATE FUNCTION tsql_notlike(a text, b text) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT NOT tsql_like(a, b)';
    CREATE OPERATOR ~~~ (LEFTARG = text, RIGHTARG = text, FUNCTION = tsql_like);
    CREATE OPERATOR !~~~ (LEFTARG = text, RIGHTARG = text, FUNCTION = tsql_notlike);
  END IF;
END $$;

-- T-SQL string concatenation with +
CREATE OR REPLACE FUNCTION tsql_concat(a text, b text) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT a || b $$;
DO $$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '+' AND oprleft = 'text'::regtype AND oprright = 'text'::regtype) THEN
    CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = tsql_concat);
  END IF;
END $$;

-- SQL Server converts character data to the number it is compared with or stored in
DO $$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_cast WHERE castsource = 'text'::regtype AND casttarget = 'bigint'::regtype) THEN
    CREATE CAST (text AS bigint) WITH INOUT AS IMPLICIT;
    CREATE CAST (text AS numeric) WITH INOUT AS IMPLICIT;
    CREATE CAST (varchar AS bigint) WITH INOUT AS IMPLICIT;
    CREATE CAST (varchar AS numeric) WITH INOUT AS IMPLICIT;
    CREATE CAST (text AS integer) WITH INOUT AS ASSIGNMENT;
    CREATE CAST (text AS smallint) WITH INOUT AS ASSIGNMENT;
    CREATE CAST (text AS timestamp) WITH INOUT AS ASSIGNMENT;
    CREATE CAST (text AS date) WITH INOUT AS ASSIGNMENT;
    CREATE CAST (text AS uuid) WITH INOUT AS ASSIGNMENT;
  END IF;
END $$;

-- bit is kept as smallint 0/1
CREATE OR REPLACE FUNCTION tsql_bit(v numeric) RETURNS smallint LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN v IS NULL THEN NULL WHEN v <> 0 THEN 1 ELSE 0 END::smallint $$;
CREATE OR REPLACE FUNCTION tsql_bit(v text) RETURNS smallint LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN v IS NULL THEN NULL WHEN lower(trim(v)) = 'true' THEN 1 WHEN lower(trim(v)) = 'false' THEN 0
   WHEN trim(v)::numeric <> 0 THEN 1 ELSE 0 END::smallint $$;

-- TRY_CAST / TRY_CONVERT: NULL where the conversion fails
CREATE OR REPLACE FUNCTION try_bit(v text) RETURNS smallint LANGUAGE plpgsql IMMUTABLE AS
$$ BEGIN RETURN tsql_bit(v); EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION try_bit(v numeric) RETURNS smallint LANGUAGE sql IMMUTABLE AS $$ SELECT tsql_bit(v) $$;
CREATE OR REPLACE FUNCTION try_int2(v text) RETURNS smallint LANGUAGE plpgsql IMMUTABLE AS
$$ BEGIN RETURN trim(v)::smallint; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION try_int2(v numeric) RETURNS smallint LANGUAGE plpgsql IMMUTABLE AS
$$ BEGIN RETURN trunc(v)::smallint; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION try_int4(v text) RETURNS integer LANGUAGE plpgsql IMMUTABLE AS
$$ BEGIN RETURN trim(v)::integer; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION try_int4(v numeric) RETURNS integer LANGUAGE plpgsql IMMUTABLE AS
$$ BEGIN RETURN trunc(v)::integer; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION try_int8(v text) RETURNS bigint LANGUAGE plpgsql IMMUTABLE AS
$$ BEGIN RETURN trim(v)::bigint; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION try_int8(v numeric) RETURNS bigint LANGUAGE plpgsql IMMUTABLE AS
$$ BEGIN RETURN trunc(v)::bigint; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION try_numeric(v text) RETURNS numeric LANGUAGE plpgsql IMMUTABLE AS
$$ BEGIN RETURN trim(v)::numeric; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION try_numeric(v numeric) RETURNS numeric LANGUAGE sql IMMUTABLE AS $$ SELECT v $$;
CREATE OR REPLACE FUNCTION try_float8(v text) RETURNS double precision LANGUAGE plpgsql IMMUTABLE AS
$$ BEGIN RETURN trim(v)::double precision; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION try_float8(v double precision) RETURNS double precision LANGUAGE sql IMMUTABLE AS $$ SELECT v $$;
CREATE OR REPLACE FUNCTION try_timestamp(v text) RETURNS timestamp LANGUAGE plpgsql STABLE AS
$$ BEGIN RETURN v::timestamp; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION try_timestamp(v timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$ SELECT v $$;
CREATE OR REPLACE FUNCTION try_timestamptz(v text) RETURNS timestamptz LANGUAGE plpgsql STABLE AS
$$ BEGIN RETURN v::timestamptz; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION try_date(v text) RETURNS date LANGUAGE plpgsql STABLE AS
$$ BEGIN RETURN v::date; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION try_date(v timestamp) RETURNS date LANGUAGE sql IMMUTABLE AS $$ SELECT v::date $$;
CREATE OR REPLACE FUNCTION try_uuid(v text) RETURNS uuid LANGUAGE plpgsql IMMUTABLE AS
$$ BEGIN RETURN v::uuid; EXCEPTION WHEN others THEN RETURN NULL; END $$;

-- JSON_VALUE / ISJSON / the rows OPENJSON reads
CREATE OR REPLACE FUNCTION json_value(j text, path text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN jsonb_typeof(v) IN ('object', 'array') THEN NULL ELSE v #>> '{}' END
  FROM (SELECT (j::jsonb) #> coalesce(string_to_array(nullif(regexp_replace(path COLLATE "C", '^\s*(lax|strict)?\s*\$\.?', ''), ''), '.'), '{}') AS v) s $$;
CREATE OR REPLACE FUNCTION isjson(x text) RETURNS integer LANGUAGE plpgsql IMMUTABLE AS $$
BEGIN
  IF x IS NULL THEN RETURN NULL; END IF;
  RETURN CASE WHEN jsonb_typeof(x::jsonb) IN ('object', 'array') THEN 1 ELSE 0 END;
EXCEPTION WHEN others THEN RETURN 0;
END $$;
CREATE OR REPLACE FUNCTION openjson_rows(x text) RETURNS SETOF text LANGUAGE sql IMMUTABLE AS $$
  SELECT e::text FROM jsonb_array_elements(CASE WHEN jsonb_typeof(x::jsonb) = 'array' THEN x::jsonb ELSE '[]'::jsonb END) e
  UNION ALL SELECT x WHERE x IS NOT NULL AND jsonb_typeof(x::jsonb) = 'object' $$;

-- SUM and AVG keep SQL Server's result types (int stays int, bigint stays bigint)
CREATE OR REPLACE FUNCTION tsum_int2(s integer, v smallint) RETURNS integer LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN v IS NULL THEN s WHEN s IS NULL THEN v ELSE s + v END $$;
CREATE OR REPLACE FUNCTION tavg_acc(s numeric[], v numeric) RETURNS numeric[] LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN v IS NULL THEN s ELSE ARRAY[s[1] + v, s[2] + 1] END $$;
CREATE OR REPLACE FUNCTION tavg_acc(s numeric[], v integer) RETURNS numeric[] LANGUAGE sql IMMUTABLE AS $$ SELECT tavg_acc(s, v::numeric) $$;
CREATE OR REPLACE FUNCTION tavg_acc(s numeric[], v bigint) RETURNS numeric[] LANGUAGE sql IMMUTABLE AS $$ SELECT tavg_acc(s, v::numeric) $$;
CREATE OR REPLACE FUNCTION tavg_int(s numeric[]) RETURNS integer LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN s[2] = 0 THEN NULL ELSE trunc(s[1] / s[2])::integer END $$;
CREATE OR REPLACE FUNCTION tavg_bigint(s numeric[]) RETURNS bigint LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN s[2] = 0 THEN NULL ELSE trunc(s[1] / s[2])::bigint END $$;
CREATE OR REPLACE FUNCTION tavg_num(s numeric[]) RETURNS numeric LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN s[2] = 0 THEN NULL ELSE round(s[1] / s[2], greatest(6, scale(s[1]))) END $$;
DO $$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_proc WHERE proname = 'tsum') THEN
    CREATE AGGREGATE tsum(smallint) (SFUNC = tsum_int2, STYPE = integer);
    CREATE AGGREGATE tsum(integer) (SFUNC = int4pl, STYPE = integer);
    CREATE AGGREGATE tsum(bigint) (SFUNC = int8pl, STYPE = bigint);
    CREATE AGGREGATE tsum(numeric) (SFUNC = numeric_add, STYPE = numeric);
    CREATE AGGREGATE tsum(real) (SFUNC = float4pl, STYPE = real);
    CREATE AGGREGATE tsum(double precision) (SFUNC = float8pl, STYPE = double precision);
    CREATE AGGREGATE tavg(integer) (SFUNC = tavg_acc, STYPE = numeric[], FINALFUNC = tavg_int, INITCOND = '{0,0}');
    CREATE AGGREGATE tavg(bigint) (SFUNC = tavg_acc, STYPE = numeric[], FINALFUNC = tavg_bigint, INITCOND = '{0,0}');
    CREATE AGGREGATE tavg(numeric) (SFUNC = tavg_acc, STYPE = numeric[], FINALFUNC = tavg_num, INITCOND = '{0,0}');
    CREATE AGGREGATE tavg(double precision) (SFUNC = float8_accum, STYPE = double precision[], FINALFUNC = float8_avg, INITCOND = '{0,0,0}');
  END IF;
END $$;
""";
}
