-- Stand-in for the clinic's server (the real one can't be had): the doctor's day (MyDay.cs). The waiting-room queue
-- (tickets; display_calls keeps what the waiting-room screen would show), the "I'm free" flag and reception's calls,
-- the Form-100 tasks with their events and files, and a day of doctor 10: patients 1601-1609, appointments 3601-3607
-- and legacy visit 5601 of today, records 601-602, Form-100 tasks 1-6.

ALTER TABLE appointments ADD COLUMN IF NOT EXISTS visit_type text NOT NULL DEFAULT '';   -- the day list's "visit type"

CREATE TABLE tickets (                           -- the waiting-room queue
    id             bigserial PRIMARY KEY,
    clinic_id      bigint NOT NULL,
    appointment_id bigint,                       -- appointments.id, or
    visit_id       bigint,                       -- visits.id (legacy)
    patient_uid    bigint,
    doctor_uid     bigint NOT NULL,
    number         text NOT NULL,                -- 'A001': shown on the screen and in the SMS
    status         text NOT NULL DEFAULT 'waiting' CHECK (status IN ('waiting', 'called', 'skipped', 'done')),
    calls          int NOT NULL DEFAULT 0,
    called_at      text,                         -- 'yyyy-MM-dd HH:mm:ss' of the latest call
    created        timestamptz NOT NULL DEFAULT now()
);
CREATE INDEX ON tickets (appointment_id);
CREATE INDEX ON tickets (visit_id);

CREATE TABLE display_calls (                     -- the waiting-room screen is not rebuilt: what it would show
    id         bigserial PRIMARY KEY,
    clinic_id  bigint NOT NULL,
    ticket_id  bigint NOT NULL REFERENCES tickets(id),
    doctor_uid bigint NOT NULL,
    ticket_no  text NOT NULL,
    patient    text NOT NULL DEFAULT '',
    doctor     text NOT NULL DEFAULT '',
    room       text NOT NULL DEFAULT '',
    called_at  text NOT NULL                     -- 'yyyy-MM-dd HH:mm:ss'
);

CREATE TABLE doctor_status (                     -- per doctor: "I'm free" and the consulting room
    doctor_uid   bigint PRIMARY KEY,
    free         bool NOT NULL DEFAULT false,
    free_changed text,
    room         text NOT NULL DEFAULT ''
);

CREATE TABLE reception_calls (                   -- reception asks a doctor to come (or say when free); pending while answered_at IS NULL
    id          bigserial PRIMARY KEY,
    clinic_id   bigint NOT NULL,
    doctor_uid  bigint NOT NULL,
    note        text NOT NULL DEFAULT '',
    created     timestamptz NOT NULL DEFAULT now(),
    answered_at timestamptz
);

CREATE TABLE form100_requests (                  -- certificates (form IV-100/ა) patients requested, assigned to a doctor
    id            bigserial PRIMARY KEY,
    clinic_id     bigint NOT NULL,
    patient_uid   bigint NOT NULL,
    doctor_uid    bigint,
    note          text NOT NULL DEFAULT '',
    created_at    text NOT NULL,                 -- 'yyyy-MM-dd HH:mm:ss'
    status        text NOT NULL DEFAULT 'assigned',   -- submitted, assigned, sent, rejected (refused); "ready" and "approved"
                                                 -- come from the certificate's approval in the forms table (forms.sql)
    form_id       bigint                         -- forms.id of the certificate; NULL = none yet
);
CREATE INDEX ON form100_requests (doctor_uid);

CREATE TABLE form100_events (
    id         bigserial PRIMARY KEY,
    request_id bigint NOT NULL REFERENCES form100_requests(id) ON DELETE CASCADE,
    action     text NOT NULL,                    -- created, submitted, assigned, admin_added, form_created, ready, unready,
                                                 -- returned, journal, approved, rejected, sent, emailed
    at         text NOT NULL,                    -- 'yyyy-MM-dd HH:mm:ss'
    by_uid     bigint,                           -- users.id, or the patient's uid
    note       text NOT NULL DEFAULT ''
);

CREATE TABLE form100_files (                     -- files the patient attached to the request
    id         bigserial PRIMARY KEY,
    request_id bigint NOT NULL REFERENCES form100_requests(id) ON DELETE CASCADE,
    file_name  text NOT NULL,
    bytes      bytea NOT NULL
);

-- ───────────── a day of doctor 10 (today, whenever the server is started) ─────────────
INSERT INTO doctor_status (doctor_uid, free, room) VALUES (10, false, '12'), (12, false, '7');
INSERT INTO reception_calls (clinic_id, doctor_uid, note) VALUES (1, 10, 'რეგისტრატურა გეძახით');

INSERT INTO persons (user_id, clinic_id, full_name, pid, dob, gender, phone, address, is_employee) VALUES
 (1601, 1, 'თეონა ჯავახიშვილი', '01019016011', '1987-02-11', '2', '555201601', 'თბილისი, აბაშიძის ქ. 4', 0),
 (1602, 1, 'ბექა ლორთქიფანიძე', '01019016022', '1975-07-23', '1', '555201602', 'თბილისი, ქავთარაძის ქ. 9', 0),
 (1603, 1, 'ნინო ხუციშვილი',    '01019016033', '1999-10-05', '2', '555201603', NULL, 0),
 (1604, 1, 'ლევან ჩხეიძე',      '01019016044', '1966-04-17', '1', '555201604', 'მცხეთა, არაგვის ქ. 2', 0),
 (1605, 1, 'ქეთევან სურმავა',   '01019016055', '1981-12-30', '2', '555201605', 'თბილისი, ბახტრიონის ქ. 15', 0),
 (1606, 1, 'ოთარ ბერძენიშვილი', '01019016066', '1958-08-08', '1', '555201606', NULL, 0),
 (1607, 1, 'ელენე ბურჭულაძე',   '01019016077', '2003-03-03', '2', '555201607', 'თბილისი, ნუცუბიძის ქ. 70', 0),
 (1608, 1, 'ალექსანდრე ღლონტი', '01019016088', '1992-01-19', '1', '555201608', NULL, 0),
 (1609, 1, 'მაკა ცინცაძე',      '01019016099', '1995-06-14', '2', '555201609', 'თბილისი, ტაშკენტის ქ. 31', 0);

INSERT INTO appointments (id, clinic_id, doctor_id, patient_id, start_ts, status, lead_name, source, visit_type) VALUES
 (3601, 1, 10, 1601, to_char(CURRENT_DATE, 'YYYY-MM-DD') || ' 09:40', 'booked',  NULL, 'online',    'პირველადი კონსულტაცია'),
 (3602, 1, 10, 1602, to_char(CURRENT_DATE, 'YYYY-MM-DD') || ' 10:20', 'arrived', NULL, 'reception', 'განმეორებითი კონსულტაცია'),
 (3603, 1, 10, 1603, to_char(CURRENT_DATE, 'YYYY-MM-DD') || ' 10:40', 'arrived', NULL, 'callcenter', 'პირველადი კონსულტაცია'),
 (3604, 1, 10, 1604, to_char(CURRENT_DATE, 'YYYY-MM-DD') || ' 11:20', 'arrived', NULL, 'reception', 'განმეორებითი კონსულტაცია'),
 (3605, 1, 10, 1605, to_char(CURRENT_DATE, 'YYYY-MM-DD') || ' 12:00', 'done',    NULL, 'online',    'პირველადი კონსულტაცია'),
 (3606, 1, 10, 1606, to_char(CURRENT_DATE, 'YYYY-MM-DD') || ' 12:20', 'no_show', NULL, 'callcenter', 'განმეორებითი კონსულტაცია'),
 (3607, 1, 10, 1607, to_char(CURRENT_DATE, 'YYYY-MM-DD') || ' 12:40', 'arrived', NULL, 'reception', 'პირველადი კონსულტაცია');
SELECT setval(pg_get_serial_sequence('appointments', 'id'), (SELECT max(id) FROM appointments));

INSERT INTO visits (id, clinic_id, patient_id, doctor_id, start, doctor, service, med_case_id) VALUES
 (5601, 1, 1608, 10, to_char(CURRENT_DATE, 'DD/MM/YYYY') || ' 15:20', 'გიორგი ბერიძე', 'ექოკარდიოგრაფია', 7601);
SELECT setval(pg_get_serial_sequence('visits', 'id'), (SELECT max(id) FROM visits));

-- 3602 waits, 3603 is called (draft record), 3604 was skipped, 3605 is done (signed record); 3607 arrived without a ticket yet
INSERT INTO tickets (clinic_id, appointment_id, patient_uid, doctor_uid, number, status, calls, called_at) VALUES
 (1, 3602, 1602, 10, 'A001', 'waiting', 0, NULL),
 (1, 3603, 1603, 10, 'A002', 'called',  1, to_char(localtimestamp, 'YYYY-MM-DD HH24:MI:SS')),
 (1, 3604, 1604, 10, 'A003', 'skipped', 2, to_char(localtimestamp, 'YYYY-MM-DD HH24:MI:SS')),
 (1, 3605, 1605, 10, 'A004', 'done',    1, to_char(localtimestamp, 'YYYY-MM-DD HH24:MI:SS'));

INSERT INTO doc_records (id, doctor_uid, patient_uid, visit_id, appointment_id, status, created_at, complaints, objective, conclusion,
                         recommendation, case_type, v_bp, v_pulse, v_temp, signed_at) VALUES
 (601, 10, 1603, NULL, 3603, 'draft',  to_char(localtimestamp, 'YYYY-MM-DD') || ' 10:45:00', 'ყელის ტკივილი', 'ხახა ჰიპერემიული', '', '',
  'პირველადი', '118/76', '84', '37.4', NULL),
 (602, 10, 1605, NULL, 3605, 'signed', to_char(localtimestamp, 'YYYY-MM-DD') || ' 12:05:00', 'წელის ტკივილი', 'პალპაციით მტკივნეული',
  'წელის ტკივილი', 'იბუპროფენი, დასვენება', 'პირველადი', '125/80', '72', '36.6', to_char(localtimestamp, 'YYYY-MM-DD') || ' 12:25:00');
SELECT setval(pg_get_serial_sequence('doc_records', 'id'), (SELECT max(id) FROM doc_records));
INSERT INTO doc_record_dx (record_id, icd10_code, icd10_name, is_primary) VALUES (602, 'M54.5', 'წელის ტკივილი', true);

-- ───────────── Form-100 tasks: one in each phase of TaskPhase (new, draft, returned, ready, approved), one of doctor 12 ─────────────
-- The certificates are forms rows (forms.sql): a draft; one returned by the approver; one waiting for approval; one approved.
INSERT INTO form100_requests (id, clinic_id, patient_uid, doctor_uid, note, created_at, status) VALUES
 (1, 1, 1609, 10, 'სამსახურში წარსადგენად',          to_char(localtimestamp - interval '1 day', 'YYYY-MM-DD') || ' 18:10:00', 'assigned'),
 (2, 1, 1601, 10, 'სპორტულ სექციაში წარსადგენად',    to_char(localtimestamp - interval '2 day', 'YYYY-MM-DD') || ' 11:00:00', 'assigned'),
 (3, 1, 1602, 10, 'უნივერსიტეტში წარსადგენად',      to_char(localtimestamp - interval '3 day', 'YYYY-MM-DD') || ' 09:30:00', 'assigned'),
 (4, 1, 1603, 10, 'მართვის მოწმობისთვის',           to_char(localtimestamp - interval '3 day', 'YYYY-MM-DD') || ' 16:45:00', 'assigned'),
 (5, 1, 1604, 10, 'სამსახურში წარსადგენად',          to_char(localtimestamp - interval '5 day', 'YYYY-MM-DD') || ' 10:15:00', 'sent'),
 (6, 1, 1606, 12, 'საბავშვო ბაღისთვის',             to_char(localtimestamp - interval '1 day', 'YYYY-MM-DD') || ' 12:00:00', 'assigned');
SELECT setval(pg_get_serial_sequence('form100_requests', 'id'), 6);

WITH f AS (
    INSERT INTO forms (clinic_id, patient_uid, form_type, title, category, data, status, require_approval, approval, approval_note,
                       request_id, request_note, created_by, created, updated, updated_by, signed_at, signed_by, approved_at, approved_by)
    SELECT 1, q.patient_uid, 'iv100', 'ფორმა № IV-100/ა — ჯანმრთელობის მდგომარეობის შესახებ ცნობა', 'ცნობა',
           jsonb_build_object('valid_for', q.note, 'conclusion', x.concl), x.st, x.req, x.appr, x.anote, q.id, q.note, 10,
           substr(q.created_at, 1, 10) || x.made, substr(q.created_at, 1, 10) || x.changed, 10,
           CASE WHEN x.st = 'signed' THEN substr(q.created_at, 1, 10) || x.made END, CASE WHEN x.st = 'signed' THEN 10 END,
           CASE WHEN x.appr = 'approved' THEN substr(q.created_at, 1, 10) || x.changed END, CASE WHEN x.appr = 'approved' THEN 12 END
    FROM form100_requests q JOIN (VALUES
        (2, 'draft',  false, '',         '',                              '',                 ' 23:00:00', ' 23:00:00'),
        (3, 'signed', true,  'rejected', 'მიუთითეთ ვარჯიშის შეზღუდვები', 'ჯანმრთელია',       ' 12:00:00', ' 15:00:00'),
        (4, 'signed', true,  'pending',  '',                              'ჯანმრთელია',       ' 17:30:00', ' 17:40:00'),
        (5, 'signed', true,  'approved', '',                              'შეზღუდვა არ აქვს', ' 11:00:00', ' 14:01:00')
    ) x(rid, st, req, appr, anote, concl, made, changed) ON x.rid = q.id
    RETURNING id, request_id)
UPDATE form100_requests q SET form_id = f.id FROM f WHERE f.request_id = q.id;

INSERT INTO form100_events (request_id, action, at, by_uid, note)
SELECT q.id, e.action, substr(q.created_at, 1, 10) || e.hm, CASE e.who WHEN 'p' THEN q.patient_uid WHEN 'a' THEN 13 WHEN 'm' THEN 12 ELSE q.doctor_uid END, e.note
FROM form100_requests q JOIN (VALUES
    (1, 'created', ' 18:10:00', 'p', ''), (1, 'submitted', ' 18:12:00', 'p', ''), (1, 'assigned', ' 18:30:00', 'a', ''),
    (2, 'created', ' 11:00:00', 'p', ''), (2, 'submitted', ' 11:02:00', 'p', ''), (2, 'assigned', ' 11:20:00', 'a', ''),
    (2, 'form_created', ' 23:00:00', 'd', ''),
    (3, 'created', ' 09:30:00', 'p', ''), (3, 'submitted', ' 09:31:00', 'p', ''), (3, 'assigned', ' 09:50:00', 'a', ''),
    (3, 'form_created', ' 12:00:00', 'd', ''), (3, 'ready', ' 12:30:00', 'd', ''), (3, 'returned', ' 15:00:00', 'm', 'მიუთითეთ ვარჯიშის შეზღუდვები'),
    (4, 'created', ' 16:45:00', 'p', ''), (4, 'submitted', ' 16:46:00', 'p', ''), (4, 'assigned', ' 17:00:00', 'a', ''),
    (4, 'form_created', ' 17:30:00', 'd', ''), (4, 'ready', ' 17:40:00', 'd', ''),
    (5, 'created', ' 10:15:00', 'p', ''), (5, 'submitted', ' 10:16:00', 'p', ''), (5, 'assigned', ' 10:30:00', 'a', ''),
    (5, 'form_created', ' 11:00:00', 'd', ''), (5, 'ready', ' 11:10:00', 'd', ''), (5, 'journal', ' 14:00:00', 'm', '№ 1452'),
    (5, 'approved', ' 14:01:00', 'm', ''), (5, 'sent', ' 14:05:00', 'm', '555201604'),
    (6, 'created', ' 12:00:00', 'p', ''), (6, 'submitted', ' 12:01:00', 'p', ''), (6, 'assigned', ' 12:20:00', 'a', '')
) e(rid, action, hm, who, note) ON e.rid = q.id;

-- what the patient of task 1 attached: a photo of a previous certificate and a lab result
INSERT INTO form100_files (request_id, file_name, bytes) VALUES
 (1, 'ცნობა_2025.png', decode('iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==', 'base64')),
 (1, 'ანალიზი.pdf', convert_to('%PDF-1.4
1 0 obj << /Type /Catalog >> endobj
%%EOF', 'UTF8'));
