-- Stand-in for SQL Server: what the T-SQL it translates expects of every database, made once in
-- template1 (which CREATE DATABASE copies) and in postgres (which stands for master).
CREATE EXTENSION IF NOT EXISTS citext;
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE SCHEMA IF NOT EXISTS sys;
CREATE OR REPLACE VIEW sys.databases AS SELECT datname::citext AS name, oid::int AS database_id FROM pg_database;

-- OBJECT_ID(name): the object's id, or NULL when there is none.
CREATE OR REPLACE FUNCTION public.object_id(text) RETURNS int LANGUAGE sql STABLE
    AS $$ SELECT to_regclass(replace(replace($1, '[', ''), ']', ''))::oid::int $$;

-- T-SQL joins strings with +, and compares the result ignoring case.
CREATE OR REPLACE FUNCTION public.tsql_concat(text, text) RETURNS citext LANGUAGE sql IMMUTABLE
    AS $$ SELECT ($1 || $2)::citext $$;

-- bit columns are boolean here; T-SQL compares them with 0 and 1 and assigns 0 and 1 to them.
CREATE OR REPLACE FUNCTION public.tsql_bit_eq(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE
    AS $$ SELECT $1 = ($2 <> 0) $$;
CREATE OR REPLACE FUNCTION public.tsql_bit_eq(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE
    AS $$ SELECT ($1 <> 0) = $2 $$;
CREATE OR REPLACE FUNCTION public.tsql_bit_ne(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE
    AS $$ SELECT $1 <> ($2 <> 0) $$;
CREATE OR REPLACE FUNCTION public.tsql_bit_ne(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE
    AS $$ SELECT ($1 <> 0) <> $2 $$;

DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '+' AND oprleft = 'text'::regtype AND oprright = 'text'::regtype) THEN
        CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = public.tsql_concat);
        CREATE OPERATOR public.= (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = public.tsql_bit_eq);
        CREATE OPERATOR public.= (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = public.tsql_bit_eq);
        CREATE OPERATOR public.<> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = public.tsql_bit_ne);
        CREATE OPERATOR public.<> (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = public.tsql_bit_ne);
    END IF;
END $$;
UPDATE pg_cast SET castcontext = 'a' WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype;

-- DB_ID(name): the database's id, or NULL when there is none.
CREATE OR REPLACE FUNCTION public.db_id(text) RETURNS int LANGUAGE sql STABLE
    AS $$ SELECT database_id FROM sys.databases WHERE name = $1 $$;

-- SERVERPROPERTY: EngineEdition 3 says this is a server of its own, not an Azure SQL database (5).
DROP FUNCTION IF EXISTS public.serverproperty(text);
CREATE FUNCTION public.serverproperty(text) RETURNS int LANGUAGE sql IMMUTABLE
    AS $$ SELECT CASE lower($1) WHEN 'engineedition' THEN 3 END $$;
