-- Stand-in for the clinic's server (the real one can't be had): the schema, written from the client's calls.
-- Part 1 holds the tables and the v_drugs view that the client's own SQL reads (SERVER.md 2.2-2.5): text dates
-- where that SQL uses substr/LIKE, int 0/1 flags where it compares with 0. Part 2 holds what the endpoints need.
-- The server runs this file, then seed.sql, when the database has no `persons` table.

CREATE EXTENSION IF NOT EXISTS pgcrypto;   -- crypt()/gen_salt('bf'): bcrypt password hashes (salt inside the hash)

-- ───────────── Part 1: read by POST /api/v1/query ─────────────
CREATE TABLE persons (
    person_id   bigserial PRIMARY KEY,
    user_id     bigint NOT NULL,                 -- the patient uid (same id space as users.id)
    clinic_id   bigint NOT NULL,
    full_name   text NOT NULL DEFAULT '',
    pid         text NOT NULL DEFAULT '',        -- 11-digit personal number
    dob         text NOT NULL DEFAULT '',        -- 'yyyy-mm-dd'
    gender      text NOT NULL DEFAULT '',        -- '1' male, '2' female
    phone       text NOT NULL DEFAULT '',
    address     text,
    is_employee int  NOT NULL DEFAULT 0,         -- 0/1 (the SQL compares with =0)
    UNIQUE (user_id, clinic_id)
);

CREATE TABLE appointments (
    id          bigserial PRIMARY KEY,
    clinic_id   bigint NOT NULL,
    doctor_id   bigint NOT NULL,
    patient_id  bigint,                          -- NULL: a lead not yet linked to a patient
    start_ts    text NOT NULL,                   -- 'yyyy-mm-dd HH:MM'
    status      text NOT NULL DEFAULT 'booked',  -- booked, arrived, done, no_show, canceled, rescheduled
    lead_name   text,
    source      text NOT NULL DEFAULT ''         -- online, callcenter, reception
);
CREATE INDEX ON appointments (doctor_id, start_ts);

CREATE TABLE visits (                            -- legacy eTicket visits
    id          bigserial PRIMARY KEY,
    clinic_id   bigint NOT NULL,
    patient_id  bigint,
    doctor_id   bigint,
    start       text NOT NULL,                   -- 'dd/mm/yyyy HH:MM'
    doctor      text,                            -- doctor's display name
    service     text,
    med_case_id bigint
);
CREATE INDEX ON visits (patient_id);

CREATE TABLE doctor_schedule (
    id          bigserial PRIMARY KEY,
    doctor_id   bigint NOT NULL,
    weekday     int NOT NULL,                    -- .NET DayOfWeek: 0 = Sunday
    hour_from   text NOT NULL,                   -- 'HH:MM'
    hour_to     text NOT NULL,
    slot_min    int NOT NULL DEFAULT 20
);

CREATE TABLE doc_records (
    id             bigserial PRIMARY KEY,
    doctor_uid     bigint NOT NULL,
    patient_uid    bigint,
    visit_id       bigint,
    appointment_id bigint,                       -- appointments.id, or visits.id + 900000000 for legacy visits
    status         text NOT NULL DEFAULT 'draft',  -- 'draft' | 'signed'
    created_at     text NOT NULL DEFAULT to_char(localtimestamp, 'YYYY-MM-DD HH24:MI:SS'),
    complaints text, anamnesis text, objective text, conclusion text, recommendation text, addendum text,
    case_type  text, ehr_status text, ehr_error text,
    v_bp text, v_pulse text, v_temp text, v_weight text, v_height text, v_resp text,
    disease_course text, complication text, comorbidity text, treatment_done text, exams_done text, outcome text,
    exam_key   text,
    signed_at  text,
    edit_count int NOT NULL DEFAULT 0,
    edited_at  text,
    deleted_at text
);
CREATE INDEX ON doc_records (doctor_uid);

CREATE TABLE doc_record_dx (
    id          bigserial PRIMARY KEY,
    record_id   bigint NOT NULL REFERENCES doc_records(id) ON DELETE CASCADE,
    icd10_code  text NOT NULL DEFAULT '',
    icd10_name  text NOT NULL DEFAULT '',
    is_primary  bool NOT NULL DEFAULT false
);

CREATE TABLE doc_record_rx (
    id             bigserial PRIMARY KEY,
    record_id      bigint NOT NULL REFERENCES doc_records(id) ON DELETE CASCADE,
    medication     text NOT NULL DEFAULT '',
    dose           text, frequency text, duration text, qty text,
    schedule       text,                         -- JSON text {"u":..,"p":..,"s":[{"q","d","n","w"}]}
    moh_product_id bigint,
    moh_status     text, moh_recipe_no text, moh_error text, moh_unid text
);

CREATE TABLE documents (
    id          bigserial PRIMARY KEY,
    user_id     bigint NOT NULL,                 -- patient uid
    clinic_id   bigint NOT NULL,
    created     text NOT NULL,                   -- 'yyyy-MM-dd HH:mm:ss'
    category    text, doc_type text, file_name text, file_path text, form_type text,
    doc_id      bigint
);
CREATE INDEX ON documents (user_id);

CREATE TABLE document_titles (
    clinic_id   bigint NOT NULL,
    user_id     bigint NOT NULL,
    file_name   text NOT NULL,
    title       text NOT NULL DEFAULT '',
    PRIMARY KEY (clinic_id, user_id, file_name)
);

CREATE TABLE document_deletions (                -- the trash: a file is deleted while a row here has restored_at NULL
    id          bigserial PRIMARY KEY,
    user_id     bigint NOT NULL,
    clinic_id   bigint NOT NULL,
    file_name   text NOT NULL,
    reason      text NOT NULL DEFAULT '',
    deleted_at  text NOT NULL,                   -- 'yyyy-MM-dd HH:mm:ss'
    deleted_by  bigint,                          -- users.id
    restored_at text,
    restored_by bigint
);
CREATE INDEX ON document_deletions (user_id, file_name);

CREATE TABLE med_files (id bigserial PRIMARY KEY, name text);              -- legacy form titles
CREATE TABLE med_items (id bigserial PRIMARY KEY, name text, file_id bigint REFERENCES med_files(id));
CREATE TABLE med_values (
    id           bigserial PRIMARY KEY,
    patient_id   bigint NOT NULL,
    data_item_id bigint REFERENCES med_items(id),
    value        text,
    created      text,                           -- 'dd/mm/yyyy HH:MM' or 'yyyy-mm-dd_HH:MM' / 'yyyy-mm-dd HH:MM'
    med_case_id  bigint
);
CREATE INDEX ON med_values (patient_id);

CREATE TABLE drugs (
    product_id   bigint PRIMARY KEY,
    geo_name     text, eng_name text, generic text, issuance text,
    active       int NOT NULL DEFAULT 1,         -- 0 = withdrawn
    manufacturer text,
    is_local     int NOT NULL DEFAULT 0,         -- 1 = the clinic's own entry
    is_edited    int NOT NULL DEFAULT 0,
    dose         text, form text, alias text
);
CREATE VIEW v_drugs AS
    SELECT product_id, geo_name, eng_name, generic, issuance, active, manufacturer, is_local, is_edited, dose, form, alias
    FROM drugs;

CREATE TABLE icd10 (code text PRIMARY KEY, name text NOT NULL);

-- ───────────── Part 2: used by the endpoints ─────────────
CREATE TABLE settings (key text PRIMARY KEY, value text NOT NULL);          -- token_secret, eprx_key

CREATE TABLE clinics (
    id             bigint PRIMARY KEY,
    name           text NOT NULL,
    slug           text NOT NULL UNIQUE,
    profile        jsonb NOT NULL DEFAULT '{}',  -- returned as is by GET /api/v1/clinic/profile
    logo           bytea,
    nav_background bytea
);

CREATE TABLE users (                             -- staff; id = the uid in tokens
    id                   bigint PRIMARY KEY,
    username             text NOT NULL UNIQUE,
    pw_hash              text NOT NULL,          -- bcrypt (crypt(pwd, gen_salt('bf'))): the salt is part of the hash
    full_name            text NOT NULL,
    role                 text NOT NULL CHECK (role IN ('admin', 'doctor', 'cashier')),
    is_super             bool NOT NULL DEFAULT false,
    otp_enabled          bool NOT NULL DEFAULT false,
    phone                text NOT NULL DEFAULT '',
    must_change_password bool NOT NULL DEFAULT false,
    active               bool NOT NULL DEFAULT true,
    modules              jsonb,                  -- NULL = by role, else a JSON array of nav keys
    photo                bytea,
    eprx_user            text NOT NULL DEFAULT '',
    eprx_pwd             bytea                   -- AES-GCM with settings.eprx_key (must be usable, so not hashed)
);
CREATE UNIQUE INDEX ON users (lower(username));

CREATE TABLE user_clinics (
    user_id   bigint NOT NULL REFERENCES users(id) ON DELETE CASCADE,
    clinic_id bigint NOT NULL REFERENCES clinics(id) ON DELETE CASCADE,
    PRIMARY KEY (user_id, clinic_id)
);

CREATE TABLE user_prefs (                        -- personal appearance prefs (AppPrefs), kept as the client sends them
    user_id   bigint NOT NULL REFERENCES users(id) ON DELETE CASCADE,
    clinic_id bigint NOT NULL REFERENCES clinics(id) ON DELETE CASCADE,
    prefs     jsonb NOT NULL,
    updated   timestamptz NOT NULL DEFAULT now(),
    PRIMARY KEY (user_id, clinic_id)
);

CREATE TABLE trusted_devices (                   -- devices that skip the SMS code; only a hash of the token is kept
    id         bigserial PRIMARY KEY,
    user_id    bigint NOT NULL REFERENCES users(id) ON DELETE CASCADE,
    token_hash text NOT NULL UNIQUE,
    device     text NOT NULL DEFAULT '',
    created    timestamptz NOT NULL DEFAULT now(),
    last_used  timestamptz
);

CREATE TABLE sms_outbox (                        -- SMS is not rebuilt: what would be sent is kept here
    id      bigserial PRIMARY KEY,
    phone   text NOT NULL,
    text    text NOT NULL,
    created timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE login_codes (                       -- one-time sign-in codes
    id         bigserial PRIMARY KEY,
    user_id    bigint NOT NULL REFERENCES users(id) ON DELETE CASCADE,
    code       text NOT NULL,
    attempts   int NOT NULL DEFAULT 0,
    expires_at timestamptz NOT NULL,
    used_at    timestamptz
);

CREATE TABLE password_resets (
    id         bigserial PRIMARY KEY,
    user_id    bigint NOT NULL REFERENCES users(id) ON DELETE CASCADE,
    code       text NOT NULL,
    attempts   int NOT NULL DEFAULT 0,
    created    timestamptz NOT NULL DEFAULT now(),
    expires_at timestamptz NOT NULL,
    used_at    timestamptz
);

CREATE TABLE patient_files (                     -- the file storage
    id          bigserial PRIMARY KEY,
    user_id     bigint NOT NULL,
    clinic_id   bigint NOT NULL,
    file_name   text NOT NULL,
    title       text NOT NULL DEFAULT '',
    bytes       bytea NOT NULL,
    created     text NOT NULL,                   -- 'yyyy-MM-dd HH:mm:ss'
    uploaded_by bigint,
    UNIQUE (user_id, file_name)
);

CREATE TABLE patient_photos (
    user_id   bigint PRIMARY KEY,
    clinic_id bigint NOT NULL,
    bytes     bytea NOT NULL,
    updated   timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE patient_signatures (
    id         bigserial PRIMARY KEY,
    user_id    bigint NOT NULL,
    clinic_id  bigint NOT NULL,
    bytes      bytea NOT NULL,
    created    timestamptz NOT NULL DEFAULT now(),
    created_by bigint
);

CREATE TABLE app_versions (
    id        bigserial PRIMARY KEY,
    channel   text NOT NULL,
    version   text NOT NULL,
    url       text NOT NULL DEFAULT '',
    sha256    text NOT NULL DEFAULT '',
    notes     text NOT NULL DEFAULT '',
    mandatory bool NOT NULL DEFAULT false,
    created   timestamptz NOT NULL DEFAULT now()
);

-- ───────────── the role POST /api/v1/query runs as ─────────────
-- Read everything except secrets: tables created later by the same owner are readable too (default privileges);
-- a new secret table must be revoked here.
DO $$ BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'clinic_query') THEN CREATE ROLE clinic_query NOLOGIN; END IF;
    EXECUTE format('GRANT clinic_query TO %I', current_user);
END $$;
GRANT USAGE ON SCHEMA public TO clinic_query;
GRANT SELECT ON ALL TABLES IN SCHEMA public TO clinic_query;
ALTER DEFAULT PRIVILEGES IN SCHEMA public GRANT SELECT ON TABLES TO clinic_query;
-- sms_outbox stays readable: it stands for the SMS gateway, and a tester reads the codes from it
REVOKE ALL ON settings, users, trusted_devices, login_codes, password_resets FROM clinic_query;
GRANT SELECT (id, username, full_name, role, active) ON users TO clinic_query;
