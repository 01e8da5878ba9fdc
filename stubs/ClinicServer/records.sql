-- Stand-in for the clinic's server (the real one can't be had): the visit records' own tables (Records.cs) —
-- the clinic and order columns the endpoints need, old versions, the trash, templates, the foreign patient's MoH
-- number and the outbox of what would go to the national e-prescription and EHR services (not rebuilt).

ALTER TABLE doc_records   ADD COLUMN IF NOT EXISTS clinic_id bigint;               -- the clinic the record was written in
UPDATE doc_records SET clinic_id = 1 WHERE clinic_id IS NULL;                       -- every seeded record is clinic 1's
ALTER TABLE doc_record_rx ADD COLUMN IF NOT EXISTS pos int NOT NULL DEFAULT 0;     -- the order of the lines as sent
CREATE INDEX IF NOT EXISTS doc_records_appt ON doc_records (appointment_id);
CREATE INDEX IF NOT EXISTS doc_records_visit ON doc_records (visit_id);

CREATE TABLE record_versions (                   -- a signed record's state before each change (the history window)
    id        bigserial PRIMARY KEY,
    record_id bigint NOT NULL REFERENCES doc_records(id) ON DELETE CASCADE,
    at        text NOT NULL,                     -- 'yyyy-MM-dd HH:mm:ss' of the change that replaced it
    by        bigint,                            -- users.id of who changed it
    snapshot  jsonb NOT NULL                     -- the record fields as GetRecord gives them, plus dx[] and rx[]
);
CREATE INDEX ON record_versions (record_id);

CREATE TABLE record_deletions (                  -- the trash: a record is deleted while a row here has restored_at NULL
    id          bigserial PRIMARY KEY,
    record_id   bigint NOT NULL REFERENCES doc_records(id) ON DELETE CASCADE,
    reason      text NOT NULL DEFAULT '',
    deleted_at  text NOT NULL,
    deleted_by  bigint,
    restored_at text,
    restored_by bigint
);
CREATE INDEX ON record_deletions (record_id);

CREATE TABLE form_templates (                    -- the doctors' templates (form_type 'visit' = the visit record)
    id          bigserial PRIMARY KEY,
    clinic_id   bigint NOT NULL,
    author_uid  bigint NOT NULL,
    form_type   text NOT NULL,
    name        text NOT NULL,
    data        jsonb NOT NULL DEFAULT '{}',
    shared      bool NOT NULL DEFAULT false,     -- true: the clinic's other doctors see it too
    created     text NOT NULL,
    deleted_at  text,
    delete_reason text
);
CREATE INDEX ON form_templates (clinic_id, form_type);

CREATE TABLE moh_pn (                            -- a foreign patient's number in the MoH registry
    user_id    bigint PRIMARY KEY,               -- the patient uid
    doc_type   text NOT NULL DEFAULT '',
    doc_id     text NOT NULL DEFAULT '',
    country    text NOT NULL DEFAULT '',
    name       text NOT NULL DEFAULT '',
    pn         text NOT NULL,
    raw        text NOT NULL DEFAULT '',         -- the registry's reply as the client shows it
    updated_at text NOT NULL,
    updated_by bigint
);
CREATE SEQUENCE moh_pn_seq START 1;              -- the registry's numbers: 9 and ten digits
CREATE SEQUENCE erx_recipe_seq START 1000;       -- recipe numbers RX-yyyy-nnnnnn

CREATE TABLE moh_outbox (                        -- what was asked of the national services (not rebuilt) and the answer
    id          bigserial PRIMARY KEY,
    kind        text NOT NULL,                   -- 'erx' (a prescription line), 'ehr' (a record), 'pn' (registration)
    doctor_uid  bigint NOT NULL,
    patient_uid bigint,
    record_id   bigint,
    rx_id       bigint,
    request     jsonb NOT NULL DEFAULT '{}',
    status      text NOT NULL,                   -- 'sent' / 'error'
    reply       text NOT NULL DEFAULT '',        -- recipe number, registry number or the error
    at          text NOT NULL
);

-- ───────────── seed ─────────────
-- the draft of appointment 3002 waits for its exam (the banner of DataVisit.VfExamBanner)
UPDATE doc_records SET exam_key = 'before' WHERE id = 2;

-- a doctor for the e-prescription jobs (his MoH credentials are saved through the program: menu "e-რეცეპტი")
INSERT INTO users (id, username, pw_hash, full_name, role, phone)
VALUES (16, 'erxdoc', crypt('erxdoc123', gen_salt('bf', 8)), 'ირმა ჩიქოვანი', 'doctor', '599100016');
INSERT INTO user_clinics (user_id, clinic_id) VALUES (16, 1);

-- a foreign patient: no 11-digit personal number, so an e-prescription needs a MoH number first
INSERT INTO persons (user_id, clinic_id, full_name, pid, dob, gender, phone, address, is_employee) VALUES
 (1007, 1, 'John Smith', '512345678', '1980-05-17', '1', '577200107', 'თბილისი, რუსთაველის გამზ. 30', 0);

-- a template the head doctor shares with the clinic
INSERT INTO form_templates (clinic_id, author_uid, form_type, name, data, shared, created) VALUES
 (1, 12, 'visit', 'ჰიპერტენზია — საკონტროლო ვიზიტი', '{
   "complaints": "თავის ტკივილი არ აღინიშნება", "anamnesis": "არტერიული ჰიპერტენზია, მკურნალობს რეგულარულად",
   "objective": "", "conclusion": "არტერიული ჰიპერტენზია, კონტროლირებადი", "recommendation": "მკურნალობის გაგრძელება, წნევის დღიური",
   "caseType": "გეგმიური", "diseaseCourse": "", "complication": "", "comorbidity": "", "treatmentDone": "", "examsDone": "", "outcome": "",
   "dx": [{"code": "I10", "name": "ესენციური (პირველადი) ჰიპერტენზია", "primary": true}] }', true, '2026-01-05 10:00:00');

-- A record in the trash leaves doc_records, as the client's SQL (practice, my patients, a visit's record)
-- expects: the rows live in doc_records_all, doc_records shows the live ones and takes inserts and updates.
-- Kept last (files run in name order) so the view sees every column added above.
ALTER TABLE doc_records RENAME TO doc_records_all;
CREATE VIEW doc_records AS SELECT * FROM doc_records_all WHERE deleted_at IS NULL;
