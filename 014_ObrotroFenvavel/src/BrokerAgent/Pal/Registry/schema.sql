-- The agent's registry store (PgSql.cs): database "obrotro-confdb".
-- "Key" holds one row per registry key, "Path" in database form: backslashes, no leading
-- separator, one trailing separator (HKLM\Software\Obrotro\). "Value" holds the values of a
-- key; exactly one of the four Value* columns is set, which gives the value's kind.
-- Lookups in PgSql compare LOWER("Path") and LOWER("Name"), so the unique indexes do too.

CREATE TABLE IF NOT EXISTS "Key" (
    "ID"   serial PRIMARY KEY,
    "Path" text NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS "Key_Path" ON "Key" (LOWER("Path"));

CREATE TABLE IF NOT EXISTS "Value" (
    "ID"           serial PRIMARY KEY,
    "Name"         text NOT NULL,
    "ValueDWORD"   integer,
    "ValueSZ"      text,
    "ValueMultiSZ" bytea,
    "ValueBinary"  bytea,
    "KeyID"        integer NOT NULL REFERENCES "Key" ("ID")
);
CREATE UNIQUE INDEX IF NOT EXISTS "Value_KeyID_Name" ON "Value" ("KeyID", LOWER("Name"));

-- The root keys: PgSql.SystemRoot() is /HKLM, PgSql.UserRoot() is /HKCU, and Flush() stops at
-- the first existing ancestor.
INSERT INTO "Key" ("Path") VALUES ('HKLM\'), ('HKCU\') ON CONFLICT DO NOTHING;
