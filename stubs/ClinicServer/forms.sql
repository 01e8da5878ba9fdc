-- Part of the stand-in for the clinic's server (the real one can't be had): the doctor's forms (catalogue, patient
-- forms and their versions, approval, trash, AI requests, the outbox of sent forms), the doctors' signatures and the
-- patient's shared medical card (Forms.cs). Runs once, after schema.sql and seed.sql.

-- ───────────── tables ─────────────
CREATE TABLE form_catalog (                      -- what "new form" offers; form_type = the key DocForms.FromData knows
    form_type text PRIMARY KEY,
    title     text NOT NULL,
    category  text NOT NULL,
    sort      int  NOT NULL DEFAULT 0
);

CREATE TABLE forms (
    id               bigserial PRIMARY KEY,
    clinic_id        bigint NOT NULL,
    patient_uid      bigint NOT NULL,
    form_type        text NOT NULL,
    title            text NOT NULL DEFAULT '',
    category         text NOT NULL DEFAULT '',
    data             jsonb NOT NULL DEFAULT '{}',     -- the form's fields, keyed as DocForms.FromData reads them
    status           text NOT NULL DEFAULT 'draft' CHECK (status IN ('draft', 'signed')),
    version          int  NOT NULL DEFAULT 1,         -- the current version; older ones are in form_versions
    ai               bool NOT NULL DEFAULT false,     -- the AI version (an AI copy)
    require_approval bool NOT NULL DEFAULT false,
    approval         text NOT NULL DEFAULT '' CHECK (approval IN ('', 'pending', 'approved', 'rejected')),
    approval_note    text NOT NULL DEFAULT '',        -- the approver's note when returned
    send_email       text NOT NULL DEFAULT '',        -- sent there once approved
    request_id       bigint NOT NULL DEFAULT 0,       -- > 0: made for a Form-100 task
    request_note     text NOT NULL DEFAULT '',
    created_by       bigint NOT NULL,                 -- users.id, the author
    created          text NOT NULL,                   -- 'yyyy-MM-dd HH:mm:ss'
    updated          text,
    updated_by       bigint,
    signed_at        text,
    signed_by        bigint,
    approve_prepared_at text,
    approved_at      text,
    approved_by      bigint,
    approval_file    text,                            -- patient_files.file_name of the approved PDF
    copied_from      bigint                           -- the AI copy's original
);
CREATE INDEX ON forms (patient_uid);
CREATE INDEX ON forms (created_by);

CREATE TABLE form_versions (                     -- a signed version, kept when the form is revised
    id         bigserial PRIMARY KEY,
    form_id    bigint NOT NULL REFERENCES forms(id) ON DELETE CASCADE,
    version    int NOT NULL,
    data       jsonb NOT NULL,
    status     text NOT NULL,
    signed_at  text,
    signed_by  bigint,
    saved_at   text NOT NULL,                     -- when it was set aside
    saved_by   bigint,
    UNIQUE (form_id, version)
);

CREATE TABLE form_deletions (                    -- the trash: a form is deleted while a row here has restored_at NULL
    id          bigserial PRIMARY KEY,
    form_id     bigint NOT NULL REFERENCES forms(id) ON DELETE CASCADE,
    reason      text NOT NULL,                    -- X-Reason (the audit log needs one)
    deleted_at  text NOT NULL,                    -- 'yyyy-MM-dd HH:mm:ss'
    deleted_by  bigint,
    restored_at text,
    restored_by bigint
);
CREATE INDEX ON form_deletions (form_id);

CREATE TABLE form_approvers (                    -- who approves forms in a clinic, besides its administrators
    user_id   bigint NOT NULL REFERENCES users(id) ON DELETE CASCADE,
    clinic_id bigint NOT NULL REFERENCES clinics(id) ON DELETE CASCADE,
    PRIMARY KEY (user_id, clinic_id)
);

CREATE TABLE form_ai_requests (                  -- the AI filler is not rebuilt: what was asked and what was proposed
    id         bigserial PRIMARY KEY,
    form_id    bigint NOT NULL,
    kind       text NOT NULL,                     -- 'fill' | 'copy'
    record_id  bigint,                            -- doc_records.id the proposal came from
    result_id  bigint,                            -- the AI copy's form id
    fields     jsonb NOT NULL DEFAULT '{}',
    created    text NOT NULL,
    created_by bigint
);

CREATE TABLE form_outbox (                       -- sending is not rebuilt: what would be sent to the patient
    id         bigserial PRIMARY KEY,
    form_id    bigint NOT NULL,
    channel    text NOT NULL,                     -- 'sms' | 'email'
    address    text NOT NULL,
    status     text NOT NULL DEFAULT 'queued',
    file_name  text,                              -- the approved PDF, when there is one
    created    text NOT NULL,
    created_by bigint
);

CREATE TABLE doctor_signatures (                 -- the doctor's saved signature stamp (PNG)
    user_id bigint PRIMARY KEY REFERENCES users(id) ON DELETE CASCADE,
    bytes   bytea NOT NULL,
    updated text NOT NULL
);

CREATE TABLE medcards (                          -- the patient's single shared medical card
    user_id     bigint PRIMARY KEY,
    allergies   text NOT NULL DEFAULT '',
    blood_group text NOT NULL DEFAULT '',
    rh          text NOT NULL DEFAULT '',
    updated     text NOT NULL
);

-- ───────────── the catalogue: the form types DocForms.FromData knows ─────────────
INSERT INTO form_catalog (form_type, title, category, sort) VALUES
 ('iv200_5',  'პაციენტის გასინჯვის ფურცელი (ფორმა IV-200-5/ა)', 'გასინჯვა', 1),
 ('iv100',    'ცნობა ჯანმრთელობის მდგომარეობის შესახებ (ფორმა IV-100/ა)', 'ცნობა', 2),
 ('iv200_1a', 'ამბულატორიული პაციენტის სამედიცინო ბარათი (IV-200/ა)', 'ბარათი', 3),
 ('iv200_3',  'დასკვნითი (დაზუსტებული) დიაგნოზების ფურცელი (ფორმა IV-200-3/ა)', 'ბარათი', 4),
 ('iv200_8',  'ინფორმირებული თანხმობა სამედიცინო მომსახურებაზე (ფორმა IV-200-8/ა)', 'თანხმობა', 5),
 ('rx_sheet', 'დანიშნულების ფურცელი', 'დანიშნულება', 6),
 ('letter',   'ხელწერილი', 'ხელწერილი', 7);

-- ───────────── approvers: the head doctor (დავით ლომიძე) in the main clinic; administrators approve anyway ─────────────
INSERT INTO form_approvers (user_id, clinic_id) VALUES (12, 1);

-- ───────────── forms ─────────────
-- 1: the exam sheet of visit 5001 (doc_records 1), signed
INSERT INTO forms (id, clinic_id, patient_uid, form_type, title, category, data, status, version, created_by, created, updated, updated_by, signed_at, signed_by) VALUES
 (1, 1, 1001, 'iv200_5', 'პაციენტის გასინჯვის ფურცელი (ფორმა IV-200-5/ა)', 'გასინჯვა', '{
   "case_type": "გეგმიური", "bp": "150/95", "pulse": "82", "temp": "36.6", "weight": "74", "height": "166", "resp": "16",
   "complaints": "თავის ტკივილი კეფის არეში, სისუსტე, პერიოდული თავბრუსხვევა",
   "anamnesis": "არტერიული ჰიპერტენზია 3 წელია, მკურნალობას არარეგულარულად იღებს. შაქრიანი დიაბეტი ტიპი 2.",
   "objective": "ზოგადი მდგომარეობა დამაკმაყოფილებელი. გულის ტონები რიტმული, აქცენტი აორტაზე. ფილტვებში ვეზიკულური სუნთქვა.",
   "course": "ქრონიკული, ზომიერი პროგრესირებით",
   "exams": "ეკგ — სინუსური რიტმი, მარცხენა პარკუჭის ჰიპერტროფიის ნიშნები",
   "conclusion": "I10 ესენციური (პირველადი) ჰიპერტენზია",
   "comorbidity": "E11.9 ინსულინდამოუკიდებელი შაქრიანი დიაბეტი გართულებების გარეშე",
   "complication": "",
   "treatment": "კონსულტაცია, ეკგ",
   "medications": "ამლოდიპინი 5 მგ — დღეში 1-ჯერ, 30 დღე\nმეტფორმინი 500 მგ — დღეში 2-ჯერ, 30 დღე",
   "recommendation": "წნევის დღიური, მარილის შეზღუდვა, განმეორებითი ვიზიტი 1 თვეში",
   "outcome": "გაუმჯობესება", "note": "" }', 'signed', 1, 10, '2025-11-14 10:40:00', '2025-11-14 10:55:00', 10, '2025-11-14 10:58:00', 10);

-- 2: a health certificate for 1002, signed, revised once (version 1 kept)
INSERT INTO forms (id, clinic_id, patient_uid, form_type, title, category, data, status, version, created_by, created, updated, updated_by, signed_at, signed_by) VALUES
 (2, 1, 1002, 'iv100', 'ცნობა ჯანმრთელობის მდგომარეობის შესახებ (ფორმა IV-100/ა)', 'ცნობა', '{
   "complaints": "ხველა, ტემპერატურა 37.8", "anamnesis": "ავად არის 3 დღეა", "objective": "ხახა ჰიპერემიული, ფილტვებში მშრალი ხიხინი",
   "bp": "120/80", "pulse": "90", "temp": "37.8", "exams": "", "course": "მწვავე", "treatment": "სიმპტომური",
   "conclusion": "J06.9 ზედა სასუნთქი გზების მწვავე ინფექცია, დაუზუსტებელი",
   "medications": "პარაცეტამოლი 500 მგ — საჭიროებისას", "recommendation": "ბინის რეჟიმი 5 დღე, უხვი სითხე",
   "valid_for": "სამუშაო ადგილზე წარსადგენად", "note": "" }', 'signed', 2, 10, '2026-03-02 12:20:00', '2026-03-02 12:40:00', 10, '2026-03-02 12:41:00', 10);
INSERT INTO form_versions (form_id, version, data, status, signed_at, signed_by, saved_at, saved_by) VALUES
 (2, 1, '{
   "complaints": "ხველა, ტემპერატურა 37.8", "anamnesis": "ავად არის 3 დღეა", "objective": "ხახა ჰიპერემიული",
   "bp": "120/80", "pulse": "90", "temp": "37.8", "conclusion": "J06.9 ზედა სასუნთქი გზების მწვავე ინფექცია",
   "recommendation": "ბინის რეჟიმი 3 დღე", "valid_for": "სამუშაო ადგილზე წარსადგენად" }', 'signed', '2026-03-02 12:25:00', 10, '2026-03-02 12:35:00', 10);

-- 3: a certificate for 1003 waiting for approval (today), to be e-mailed once approved
INSERT INTO forms (id, clinic_id, patient_uid, form_type, title, category, data, status, version, require_approval, approval, send_email,
                   created_by, created, updated, updated_by, signed_at, signed_by) VALUES
 (3, 1, 1003, 'iv100', 'ცნობა ჯანმრთელობის მდგომარეობის შესახებ (ფორმა IV-100/ა)', 'ცნობა', '{
   "complaints": "თავის ტკივილი", "objective": "წნევა 145/90", "bp": "145/90", "pulse": "76", "temp": "36.7",
   "conclusion": "I10 ესენციური (პირველადი) ჰიპერტენზია", "medications": "ამლოდიპინი 5 მგ — დღეში 1-ჯერ",
   "recommendation": "წნევის კონტროლი", "valid_for": "სპორტულ სექციაში წარსადგენად" }', 'signed', 1, true, 'pending', 'mariam.nozadze@example.ge',
  10, to_char(localtimestamp, 'YYYY-MM-DD') || ' 10:35:00', to_char(localtimestamp, 'YYYY-MM-DD') || ' 10:40:00', 10,
  to_char(localtimestamp, 'YYYY-MM-DD') || ' 10:41:00', 10);
SELECT setval(pg_get_serial_sequence('forms', 'id'), 3);

-- ───────────── signatures and medical cards ─────────────
INSERT INTO doctor_signatures (user_id, bytes, updated) VALUES (10, decode('iVBORw0KGgoAAAANSUhEUgAAAKAAAAA4CAYAAAB6+vMDAAABT0lEQVR42u3b2w3CMAwF0M7BCKzG/t+wQKuiPGw3OUfiF1Ln4jwQxwEAAAAAAAAAAAAAAFDP6/353r1UqaOwKtEXPqEcVFhVGRtAtW0srOpc16o3qFYw+5opAYz+gi8xZ5aPeQGcvd1ZYu7OBiqE4wN4Vdvo/eijCpv1EBULOKtzjd4mPS6IrZvrKifOjG1K5KrT+/zlw/jvQKIGXm15ydq3zXjOciFsGcTsgd+9f2QQI0+u2V+slBC2fnhkCHsms+rkVOpCJUJYbeBZd267nv4f+5wRS19EB3PttMj92Ix90sxxuXhfMISV3u8sVH7x0QVLXnuYRV1weDcVOl2wZPczW7pg16l1iysGYgKoQ5ESQMsjKXtAwSOl+zmNEh5A1yCkLcGCR3dwRgdQtevPY9mu5c/Yz56TrUO4Q3jVcaOCelltBFeQBFlwAAAANvUD1W46YVk95i4AAAAASUVORK5CYII=', 'base64'), '2025-01-10 09:00:00');

INSERT INTO medcards (user_id, allergies, blood_group, rh, updated) VALUES
 (1001, 'პენიცილინი — კანზე გამონაყარი', 'A(II)', 'Rh+', '2025-11-14 10:45:00'),
 (1002, '', 'O(I)', 'Rh-', '2026-03-02 12:15:00');

-- ───────────── the head doctor's visit record of 1005 (the AI filler's source when he fills her forms) ─────────────
WITH r AS (
    INSERT INTO doc_records (doctor_uid, patient_uid, status, created_at, complaints, anamnesis, objective, conclusion, recommendation,
                             case_type, v_bp, v_pulse, v_temp, signed_at, outcome)
    VALUES (12, 1005, 'signed', '2026-01-20 11:00:00', 'ყელის ტკივილი, ტემპერატურა 38.2', 'ავად არის 2 დღეა',
            'ნუშურები ჰიპერემიული, ნადების გარეშე', 'მწვავე ფარინგიტი', 'თბილი სითხე, ბინის რეჟიმი 3 დღე',
            'პირველადი', '100/65', '96', '38.2', '2026-01-20 11:20:00', 'გაუმჯობესება')
    RETURNING id),
 dx AS (INSERT INTO doc_record_dx (record_id, icd10_code, icd10_name, is_primary) SELECT id, 'J02.9', 'მწვავე ფარინგიტი, დაუზუსტებელი', true FROM r)
INSERT INTO doc_record_rx (record_id, medication, dose, frequency, duration, qty)
SELECT id, 'პარაცეტამოლი', '250 მგ', 'დღეში 3-ჯერ', '3 დღე', '1' FROM r;
